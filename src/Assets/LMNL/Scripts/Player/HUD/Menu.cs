using System;
using System.Collections.Generic;

[Serializable]
public class Menu
{
    public string Name;
    public List<Card> Cards = new List<Card>();
}
