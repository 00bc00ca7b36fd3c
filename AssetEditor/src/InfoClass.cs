/*
 * Opens a non-modal InfoWindow bound to this object, whose Showing property carries the text to
 * display.
 */
namespace AssetEditor
{
    public class InfoClass
    {
        InfoWindow Window;
        public string Showing { get; set; }

        public InfoClass(string Text)
        {
            Window = new InfoWindow();
            Window.DataContext= this;
            Showing = Text;
            Window.Show();
        }

    }
}
