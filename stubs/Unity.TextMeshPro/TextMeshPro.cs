/*
 * Stand-in for TextMesh Pro (assembly Unity.TextMeshPro), not TextMesh Pro: a UI text label whose
 * text is kept in its object's field table and drawn nowhere.
 */
using UnityEngine;

namespace TMPro
{
    public sealed class TextMeshProUGUI : MonoBehaviour
    {
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }
        public TextMeshProUGUI() { }
        public string text { get => Get<string>(); set => Set(value); }
    }
}
