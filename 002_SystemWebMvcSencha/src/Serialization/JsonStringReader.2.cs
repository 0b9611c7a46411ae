namespace System.Web.Mvc.Sencha.Serialization
{
    /// <summary>
    /// Defines an json reader which works with string implemenetation.
    /// </summary>
    /// <example>
    /// var jsonStr = new JsonStringReader("[{menues:\"menu1\"}]");
    /// while(jsonStr.ReadNext()){
    ///     //do something with jsonStr.Token end jsonStr.Value
    /// }
    /// </example>
    internal class JsonStringReader : JsonReaderBase
    {
        #region Fields

        /// <summary>
        /// Readed json string.
        /// </summary>
        private string m_jsString;

        /// <summary>
        /// Current position in string.
        /// </summary>
        private int m_position;

        /// <summary>
        /// Stored position in string.
        /// </summary>
        private int m_storedPos;

        #endregion

        #region Public Ctors

        /// <summary>
        /// Ctor expecting Json string.
        /// </summary>
        public JsonStringReader(string str)
        {
            if (str == null) throw new ArgumentNullException("str");
            m_jsString = str;
            m_position = -1;
            ReadNext();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Check for end of stream.
        /// </summary>
        protected override bool IsEnd()
        {
            return m_position >= m_jsString.Length;
        }

        /// <summary>
        /// Store position.
        /// </summary>
        protected override void StorePosition()
        {
            m_storedPos = m_position;
        }

        /// <summary>
        /// Restore stored position.
        /// </summary>
        protected override void RestorePosition()
        {
            m_position = m_storedPos;
        }

        /// <summary>
        /// Gets current symbol in string.
        /// </summary>
        protected override char Symbol()
        {
            if (IsEnd()) return ' ';
            return m_jsString[m_position];
        }

        /// <summary>
        /// Advance current position.
        /// </summary>
        protected override void Advance()
        {
            m_position++;
        }

        /// <summary>
        /// Skip symboles from current position; the current symbol counts as the first one skipped.
        /// </summary>
        protected override void Skip(int symbolsToSkip)
        {
            m_position += symbolsToSkip - 1;
        }

        #endregion
    }
}
