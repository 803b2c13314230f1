using UnityEngine.Events;

public interface IStat
{
    event UnityAction<float> ValueChanged;
}
