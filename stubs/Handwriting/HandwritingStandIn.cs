/*
 * Stand-in for the handwriting engine, which no version of the program holds and no served package
 * provides: it learns no hand, keeps no alphabet and draws nothing. The properties panel's text rows
 * store the chosen handwriting style and sample with the element; its three buttons reach the actions
 * below, which say that this build has no engine. Text is drawn in its font. The app compiles this
 * file in (WindowsPdf.App).
 */
namespace WindowsPdf.App;

internal sealed partial class PropertiesPanel
{
    private const string NoHandwritingEngine =
        "This build has no handwriting engine: the style and sample are kept with the text, which is drawn in its font.";

    private Task CalibrateMyHandAsync() => Dialogs.Message(_owner(), "Calibrate my hand", NoHandwritingEngine);

    private void ShowHandResults() => _status(NoHandwritingEngine);

    private Task ManageMyAlphabetAsync() => Dialogs.Message(_owner(), "Manage", NoHandwritingEngine);
}
