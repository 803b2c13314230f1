// Stand-in for NaughtyAttributes (inspector attributes): attributes only, no editor behaviour.
using System;
using UnityEngine;

namespace NaughtyAttributes
{
    public abstract class DrawerAttribute : PropertyAttribute
    {
    }

    public abstract class MetaAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ExpandableAttribute : DrawerAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SceneAttribute : DrawerAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class MinMaxSliderAttribute : DrawerAttribute
    {
        public MinMaxSliderAttribute(float minValue, float maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public float MinValue { get; }
        public float MaxValue { get; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FoldoutAttribute : MetaAttribute
    {
        public FoldoutAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
    public class ShowIfAttribute : MetaAttribute
    {
        public ShowIfAttribute(string condition)
        {
            Condition = condition;
        }

        public ShowIfAttribute(string enumName, object enumValue)
        {
            Condition = enumName;
            EnumValue = enumValue;
        }

        public string Condition { get; }
        public object EnumValue { get; }
    }
}
