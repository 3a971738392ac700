// Stand-in for TextMesh Pro's UI text component, which the game's HUD uses.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform { get; } = new RectTransform();
    }
}
