/*
 * Feeds characters from a TextReader to the JSON reader base one at a time and allows
 * backtracking. After StorePosition every character read is also kept in a buffer, and
 * RestorePosition moves back to the stored position so Advance replays buffered characters before
 * reading from the reader again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;

namespace System.Web.Mvc.Sencha.Serialization
{
	internal class JsonTextReader : JsonReaderBase
	{
		readonly private TextReader m_reader;
		private char m_curSym = ' ';
		private StringBuilder m_buffer;
		private long m_bufferStart = -1;
		private bool m_usingBuffer = false;
		private long m_position = -1;
		protected long m_storedPos = -1;
		private bool m_isEnd = false;


		public JsonTextReader(TextReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");
			m_reader = reader;
			ReadNext();
		}

		private bool IsInBuffer()
		{
			if (m_buffer == null)
				return false;
			return m_position >= m_bufferStart && m_position < m_bufferStart + m_buffer.Length;
		}

		protected override bool IsEnd()
		{
			// important to take into account that Advance invokation may have a side-effect of setting End property to true
			return m_isEnd;
		}

		protected override void StorePosition()
		{
			m_storedPos = m_position;
			if (IsInBuffer())
			{
				// Drops characters before the current one: with the buffer starting at 10 and
				// position 12, two go and the buffer then starts at 12.
				int len = (int)(m_position - m_bufferStart);
				m_buffer.Remove(0, len);
				m_bufferStart = m_position;
			}
			else
			{
				m_bufferStart = m_position;
				if (m_buffer == null)
					m_buffer = new StringBuilder(100);
				else
					m_buffer.Remove(0, m_buffer.Length); // thus become empty
				m_buffer.Append(m_curSym);
			}
			m_usingBuffer = true;
		}

		protected override void RestorePosition()
		{
			m_position = m_storedPos;
			// The buffer begins at the stored position, so its first character is the symbol
			// there; clearing m_isEnd undoes an end reached while looking ahead.
			m_curSym = m_buffer[0];
			m_usingBuffer = false;
			m_isEnd = false;
		}

		protected override char Symbol()
		{
			if (m_position == -1)
				throw new InvalidOperationException();
			return m_curSym;
		}

		protected override void Advance()
		{
			m_position++;
			if (IsInBuffer())
				m_curSym = m_buffer[(int)(m_position - m_bufferStart)];
			else
			{
				int next = m_reader.Read();
				if (next == -1)
				{
					// At end of input the position still advances, but the current symbol keeps
					// its last value.
					m_isEnd = true;
				}
				else
				{
					m_curSym = (char)next;
					if (m_usingBuffer)
						m_buffer.Append(m_curSym);
				}
			}
		}

		protected override void Skip(int symbolsToSkip)
		{
			// the current symbol counts as the first one skipped, as in the stream reader
			while (--symbolsToSkip > 0)
				Advance();
		}
	}
}
