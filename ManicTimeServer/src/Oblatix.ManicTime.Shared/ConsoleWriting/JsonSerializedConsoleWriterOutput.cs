/*
 * Writes console output as one JSON object per line, holding the entry type and its text. Only
 * Message and ErrorString entries are written; every other type is dropped. Text written with a
 * Continue ending is buffered until a NewLine ending flushes the accumulated line. The lock makes
 * one call finish with the shared buffer before the next call can use it.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _syncRoot = new object();
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                if (entryType == ConsoleWriterEntryType.Message || entryType == ConsoleWriterEntryType.ErrorString)
                {
                    _continueOutputBuffer.Append(entry);
                    switch (lineEnding)
                    {
                        case ConsoleLineEnding.NewLine:
                            // Example: Write(Message, "ab", Continue) followed by Write(Message,
                            // "c", NewLine) prints {"Type":"Message","Content":"abc"}, with the
                            // type taken from the second call.
                            Console.WriteLine(JsonConvert.SerializeObject(new { Type = entryType.ToString(), Content = _continueOutputBuffer.ToString() }));
                            _continueOutputBuffer.Clear();
                            break;
                        case ConsoleLineEnding.Continue:
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                    }
                }
            }
        }
    }
}
