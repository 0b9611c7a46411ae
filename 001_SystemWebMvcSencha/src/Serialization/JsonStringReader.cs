/*
 * Supplies JsonReaderBase with characters from an in-memory string by moving an integer index;
 * backtracking saves and restores that index directly.
 */
using System;
using System.Reflection.Emit;

namespace System.Web.Mvc.Sencha.Serialization
{
    internal class JsonStringReader : JsonReaderBase
    {
        string m_jsString = null;
        int m_position = 0;
        int m_storedPos = 0; 

        public JsonStringReader(string str) 
            : base()
        {
            if (str == null)
            {
                throw new ArgumentNullException("str");
            }
            m_jsString = str;
            // Starts one before the first character, so one advance lands on index 0.
            m_position = -1;
            this.ReadNext();
        }

        protected override bool IsEnd()
        {
            return (m_position >= m_jsString.Length);
        }

        protected override void StorePosition()
        {
            m_storedPos = m_position;
        }

        protected override void RestorePosition()
        {
            m_position = m_storedPos;
        }

        protected override char Symbol()
        {
            // Past the end a space is returned instead of throwing; for the string "1", position 1
            // yields ' '.
            if (IsEnd())
            {
                return ' ';
            }
            return m_jsString[m_position];
        }

        protected override void Advance()
        {
            m_position++;
        }

        protected override void Skip(Int32 symbolsToSkip)
        {
            // Adds symbolsToSkip - 1 to the index; for example, Skip(4) from index 2 lands on
            // index 5.
            m_position += symbolsToSkip - 1;
        }
    }
}
