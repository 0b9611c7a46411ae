/*
 * Supplies the characters of an in-memory JSON string to the JsonReaderBase parser through an
 * index cursor that the base class moves, peeks at, saves and restores.
 */
using System;

namespace System.Web.Mvc.Sencha.Serialization {
    internal class JsonStringReader : JsonReaderBase {

        private string m_jsString;
        private int m_position;
        private int m_storedPos;

        public JsonStringReader(string str) {

            if (str == null) {
                throw new ArgumentNullException("str");
            }

            m_jsString = str;
            // The cursor starts at -1, and ReadNext runs before the constructor returns, so the
            // reader is already prepared when a caller first uses it.
            m_position = -1;
            ReadNext();
        }

        protected override bool IsEnd() {
            return m_position >= m_jsString.Length;
        }

        protected override void StorePosition() {

            // Only one saved position is kept, so a second StorePosition overwrites the first.
            m_storedPos = m_position;
        }

        protected override void RestorePosition() {

            m_position = m_storedPos;
        }

        protected override char Symbol() {

            // Past the end a space is returned instead of throwing, so the parser sees whitespace
            // once input runs out.
            if (IsEnd())
                return ' ';
            else
                return m_jsString[m_position];
        }

        protected override void Advance() {

            m_position++;
        }

        protected override void Skip(int symbolsToSkip) {

            // the current symbol counts as the first one skipped, as in the stream reader
            m_position += symbolsToSkip - 1;
        }
    }
}
