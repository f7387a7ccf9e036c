using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimRogue
{
    /// <summary>
    /// How UiKit lays out and draws one UiItem.
    /// </summary>
    public enum UiKind
    {
        Heading,
        HeadingLeft,
        Text,
        Small,
        Bar,
        Line,
        Gap,
        Row,
        Toggle
    }

    // Одна строка интерфейса.
    public class UiItem
    {
        /// <summary>
        /// Plain data holder; every field stays null or zero until assigned.
        /// </summary>
        public UiKind Kind;
        public string Text;
        public string Right;
        public float Frac;
        public string Id;
    }
}
