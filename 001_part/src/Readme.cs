using System;
using UnityEngine;

public class Readme : ScriptableObject
{
    /// <summary>
    /// Data for a readme asset; each section may carry a heading, body text and an optional link.
    /// </summary>
    public Texture2D icon;
    public string title;
    public Section[] sections;
    public bool loadedLayout;

    [Serializable]
    public class Section
    {
        public string heading, text, linkText, url;
    }
}
