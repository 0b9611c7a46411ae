using System.Text;
using System.IO;

namespace System.Web.Mvc.Sencha.Serialization
{
    /// <summary>
    ///		Класс для записи экземпляра объекта JavaScript
    ///		в стандартный поток
    /// </summary>
    internal class JsonStreamWriter : JsonWriterBase
    {
        /// <summary> "Обертка" над исходным потоком. </summary>
        private StreamWriter m_datastream;

        /// <summary>
        ///		Создание экземпляра <see cref="JsonStreamWriter"/>, записывающего
        ///		JavaScript объект в стандартный поток.
        /// </summary>
        /// <param name="stream">Стандартный (не Json) поток для записи</param>
        public JsonStreamWriter(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            if (!stream.CanWrite)
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnwriteableStream"), "stream");

            m_datastream = new StreamWriter(stream, Encoding.UTF8);
        }

        /// <summary>
        ///		Сбрасывает внутренний буфер данных
        /// </summary>
        public override void Flush()
        {
            m_datastream.Flush();
        }

        /// <summary>
        ///		Запись строки в поток.
        /// </summary>
        /// <param name="str">Строка</param>
        public override void WriteInternal(string str)
        {
            m_datastream.Write(str);
        }

        /// <summary>
        ///		Запись символа в поток.
        /// </summary>
        /// <param name="sym">Символ</param>
        public override void WriteInternal(char sym)
        {
            m_datastream.Write(sym);
        }
    }

    /// <summary>
    ///		<see cref="JsonStreamReader"/> - класс для чтения объектов JavaScript
    ///		из стандартного потока.
    /// </summary>
    internal class JsonStreamReader : JsonReaderBase
    {
        /// <summary> Считыватель бинарного потока </summary>
        private BinaryReader m_reader;
        /// <summary> Текущий символ </summary>
        private char m_curSym = ' ';
        /// <summary> Позиция </summary>
        protected Int64 m_storedPos;

        /// <summary>
        ///		Создает экземпляр <see cref="JsonStreamReader"/>.
        /// </summary>
        /// <param name="stream">
        ///		Поток из которого будет производиться чтение объекта.
        /// </param>
        public JsonStreamReader(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            if (!stream.CanSeek)
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnseakableStream"), "stream");

            if (!stream.CanRead)
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnreadableStream"), "stream");

            stream.Position = 0;
            m_reader = new BinaryReader(stream, Encoding.UTF8);

            ReadNext();
        }

        #region JsonReader implementation

        /// <summary>
        ///		Проверяет не достигнут ли конец потока.
        /// </summary>
        /// <returns>
        ///		True - если конец потока достигнут,
        ///		False - если еще нет.
        /// </returns>
        protected override Boolean IsEnd()
        {
            return m_reader.BaseStream.Position >= m_reader.BaseStream.Length;
        }

        /// <summary>
        ///		Запоминает текущую позицию в потоке.
        /// </summary>
        protected override void StorePosition()
        {
            m_storedPos = m_reader.BaseStream.Position;
        }

        /// <summary>
        ///		Переводит указатели потока и текущий обрабатываемый
        ///		символ на запомненную позицию.
        /// </summary>
        protected override void RestorePosition()
        {
            m_reader.BaseStream.Position = m_storedPos - 1;
            Advance();
        }

        /// <summary>
        ///		Возвращает текущий обрабатываемый символ.
        /// </summary>
        /// <returns>Текущий обрабатываемый символ</returns>
        protected override Char Symbol()
        {
            return m_curSym;
        }

        /// <summary>
        ///		Осуществляет чтение очередного символа
        ///		из потока
        /// </summary>
        protected override void Advance()
        {
            m_curSym = m_reader.ReadChar();
        }

        /// <summary>
        ///		Пропускает <paramref name="symbolsToSkip"/> с
        ///		текущей позиции.
        /// </summary>
        /// <param name="symbolsToSkip">
        ///		Количество символов, которые необходимо пропустить
        /// </param>
        protected override void Skip(Int32 symbolsToSkip)
        {
            m_reader.BaseStream.Position += symbolsToSkip - 1;
        }

        #endregion
    }
}
