// Stand-in for the game's TextInput: its panel (a GuiInputField and a topic text under a RectTransform) that other windows copy.
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;

/// <summary>
/// Builds its whole panel in Awake and hides it; IsVisible reads whether that panel is active,
/// while the real TextInput's behaviour cannot be confirmed from here.
/// </summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public GuiInputField m_inputField;
    public TMP_Text m_topic;

    private void Awake()
    {
        instance = this;
        m_panel = new GameObject("TextInput", typeof(RectTransform));
        m_panel.transform.SetParent(transform, false);
        m_topic = new GameObject("topic", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_topic.transform.SetParent(m_panel.transform, false);
        m_inputField = new GameObject("InputField", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(GuiInputField)).GetComponent<GuiInputField>();
        m_inputField.transform.SetParent(m_panel.transform, false);
        m_inputField.textComponent = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_inputField.textComponent.transform.SetParent(m_inputField.transform, false);
        m_inputField.placeholder = new GameObject("Placeholder", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_inputField.placeholder.transform.SetParent(m_inputField.transform, false);
        // the text and its placeholder fill the field, as the game's text area does
        foreach (RectTransform rt in new[] { m_inputField.textComponent.rectTransform, m_inputField.placeholder.rectTransform }) { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero; }
        m_panel.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => m_panel.SetActive(false);
}
