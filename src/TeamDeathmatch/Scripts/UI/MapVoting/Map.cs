/*
 * Serializable map entry; MapVoting uses instances as dictionary keys, which compare by reference.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[Serializable]
public class Map
{
  public string Name;
  [Scene]
  public string SceneName;
  public Texture2D Texture;
  [HideInInspector]
  public int Id;
  public List<GameMode.Modes> Modes = new();
}
