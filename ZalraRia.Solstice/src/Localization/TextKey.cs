namespace ZalraRia.Solstice.Localization
{
    /// <summary>One translation entry, with a stable key and a fixed argument count.</summary>
    public readonly struct TextKey
    {
        /// <summary>Records a key and how many formatting arguments it expects.</summary>
        public TextKey(string key, int arguments)
        {
            // The key is stored as given, null included; nothing checks the count.
            Key = key;
            Arguments = arguments;
        }

        /// <summary>The key the English text and each language file use.</summary>
        public string Key { get; }

        /// <summary>The argument count, kept constant across all languages.</summary>
        public int Arguments { get; }
    }
}
