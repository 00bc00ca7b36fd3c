namespace AssetParser
{
    /// <summary>
    /// One entry of the name map or of the soft package strings.
    /// </summary>
    public class StringBinding : UpdateClass
    {
        private string word;

        public string Word
        {
            get { return word; }
            set { word = value; OnPropertyChanged("Word"); }
        }

        public StringBinding(string aWord)
        {
            word = aWord;
        }

        public override string ToString()
        {
            return word;
        }
    }
}
