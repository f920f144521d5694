// Stand-in for part of TextMeshPro (TMPro.TMP_Text, TextMeshProUGUI), written for HeimToolz's tests;
// not TextMeshPro's code.
using UnityEngine;

namespace TMPro
{
    // Derives from UnityEngine.UI.Graphic in TextMeshPro; like every Graphic it needs a RectTransform.
    [RequireComponent(typeof(RectTransform))]
    public abstract class TMP_Text : MonoBehaviour
    {
        internal string m_text = "";

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
