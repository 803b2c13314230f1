/*
 * Stores and reads settings in PlayerPrefs, using the GeneralSettings value's ToString() as the
 * key. Every overload for the same setting shares one key, so saving under another type replaces
 * the earlier value. TryLoadValue returns false and a default (0, 0f, false or empty string) when
 * the key is absent. It does not check that the stored type matches the overload being called.
 */
using System;
using UnityEngine;

public static class DataSerializer
{
    public static void Save(GeneralSettings settings, float value)
    {
        PlayerPrefs.SetFloat(settings.ToString(), value);
    }
    
    public static void Save(GeneralSettings settings, int value)
    {
        PlayerPrefs.SetInt(settings.ToString(), value);
    }
    
    public static void Save(GeneralSettings settings, bool value)
    {
        // True is stored as 1 and false as 0.
        PlayerPrefs.SetInt(settings.ToString(), Convert.ToInt32(value));
    }
    
    public static void Save(GeneralSettings settings, string value)
    {
        PlayerPrefs.SetString(settings.ToString(), value);
    }

    public static bool TryLoadValue(GeneralSettings settings, out float value)
    {
        var key = settings.ToString();
        value = 0f;
        

        if (PlayerPrefs.HasKey(key))
        {
            value = PlayerPrefs.GetFloat(key);
            return true;
        }
        
        return false;
    }
    
    public static bool TryLoadValue(GeneralSettings settings, out int value)
    {
        var key = settings.ToString();
        value = 0;

        if (PlayerPrefs.HasKey(key))
        {
            value = PlayerPrefs.GetInt(key);
            return true;
        }
        
        return false;
    }
    
    public static bool TryLoadValue(GeneralSettings settings, out bool value)
    {
        var key = settings.ToString();
        value = false;
        
        if (PlayerPrefs.HasKey(key))
        {
            // Any nonzero stored int reads back as true.
            value = Convert.ToBoolean(PlayerPrefs.GetInt(key));
            return true;
        }
        
        return false;
    }
    
    public static bool TryLoadValue(GeneralSettings settings, out string value)
    {
        var key = settings.ToString();
        value = String.Empty;

        if (PlayerPrefs.HasKey(key))
        {
            value = PlayerPrefs.GetString(key);
            return true;
        }
        
        return false;
    }

    public static void Delete(GeneralSettings settings)
    {
        // Removes the key whichever type it was saved as.
        PlayerPrefs.DeleteKey(settings.ToString());
    }
}
