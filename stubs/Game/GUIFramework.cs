// Stand-in for the game's GUIFramework namespace (the game can't be had here): its text input field.
namespace GUIFramework
{
    public class GuiInputField : TMPro.TMP_InputField { }
}
