/*
 * Runs a loop over the lines of a text file, one line per pass. The constructor opens the file,
 * picks its encoding and reads the first line ahead into Next. On each pass, Prepare moves Next
 * into Current and publishes it to the row variable. Cleanup then reads the following line and
 * returns RETRY while lines remain, or closes the file and returns OK once they run out. CanNext
 * reflects whether the last read produced a line.
 */
using System;
using System.Text;
using System.IO;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models
{
    internal class LoopFileRowOperater : AbstractLoopParameter, IDisposable
    {
        #region Constructor

        /// <summary>
        /// Makes up to 10 attempts to expand the variables in the record's path, resolve it against
        /// the plan file in relative mode, open the file and set up the reader. Any exception in an
        /// attempt counts as a failure, and after the last failure an exception wrapping the final
        /// error is thrown. A missing file is not a failure: the constructor returns without a
        /// reader, so Next stays null and the first Prepare ends the loop.
        /// </summary>
        public LoopFileRowOperater(IOperateParameter baseParameter) : base(baseParameter)
        {
            string path = null;
            var retryCount = 10;
            Exception error;
            do
            {
                try
                {
                    var rec = Record as LoopGroupRecord ?? throw new ArgumentException();
                    path = CAPluginUtils.GetVarExpansionString(rec.FilePath, VariableParameters);

                    if (rec.UseRelativePath)
                    {
                        path = LoopDataModel.GetAbsolutePath(path, PlanFilePath);
                    }

                    if (!File.Exists(path))
                    {
                        return;
                    }

                    Stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

                    Encoding enc;
                    // A chosen code page is used directly; -1 means the encoding is detected from
                    // the file's leading bytes.
                    if (rec.FileEncodingCodePage != -1)
                    {
                        enc = Encoding.GetEncoding(rec.FileEncodingCodePage);
                    }
                    else
                    {
                        byte[] bom = new byte[4];
                        var read = Stream.Read(bom, 0, bom.Length);
                        // Rewinds after peeking, so the reader starts from the first byte.
                        Stream.Position = 0;
                        if (read >= 3 && bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf)
                        {
                            enc = Encoding.UTF8;
                        }
                        else if (read >= 2 && bom[0] == 0xff && bom[1] == 0xfe)
                        {
                            enc = Encoding.Unicode;
                        }
                        else if (read >= 2 && bom[0] == 0xfe && bom[1] == 0xff)
                        {
                            enc = Encoding.BigEndianUnicode;
                        }
                        else if (read >= 4 && bom[0] == 0x00 && bom[1] == 0x00 && bom[2] == 0xfe && bom[3] == 0xff)
                        {
                            enc = Encoding.UTF32;
                        }
                        else if (read >= 4 && bom[0] == 0xff && bom[1] == 0xfe && bom[2] == 0x00 && bom[3] == 0x00)
                        {
                            enc = Encoding.UTF32;
                        }
                        else
                        {
                            // When no byte-order mark is recognised, a fixed fallback code page is
                            // used.
                            enc = Encoding.GetEncoding(932);
                        }
                    }

                    Reader = new StreamReader(Stream, enc);

                    // Reading ahead lets CanNext tell at once whether the file has any line.
                    Next = ReadLine();
                    return;
                }
                catch (Exception e)
                {
                    // The stream of a failed try is closed before the next one opens its own.
                    Stream?.Dispose();
                    error = e;
                }
            } while (--retryCount > 0);

            throw new Exception($"[{path}]の読み込みで問題が発生しました。", error);
        }

        #endregion Constructor
        #region Dispose

        /// <summary>
        /// Disposing the reader also closes the stream it wraps, and disposing the stream again has
        /// no further effect.
        /// </summary>
        public override void Dispose()
        {
            Reader?.Dispose();
            Stream?.Dispose();
        }

        #endregion Dispose
        #region Prepare

        public override void Prepare()
        {
            // No line is left, so the loop stops without changing Current or the variable.
            if (Next == null)
            {
                _CanNext = false;
                return;
            }

            Current = Next;

            // The line is published only when the record names a row variable.
            if (!string.IsNullOrEmpty(LoopRecord.RowDataVariable?.Name))
            {
                VariableParameters[LoopRecord.RowDataVariable.Name] = Current;
            }
        }

        #endregion Prepare
        #region Cleanup

        public override OperationResult Cleanup()
        {
            // Reads ahead for the next pass; after the last line this gets null and the file is
            // closed.
            Next = ReadLine();

            if (Next == null)
            {
                Dispose();
                return OperationResult.OK;
            }
            else
            {
                return OperationResult.RETRY;
            }
        }

        #endregion Cleanup

        #region Define Method

        FileStream Stream { get; set; }
        StreamReader Reader { get; set; }
        public string Current { get; set; }
        public string Next { get; set; }

        /// <summary>
        /// Returns the next line, or null at the end of the file or when no reader was opened. With
        /// IsIgnoreEmptyLine set, empty lines are skipped: the lines a, empty, b yield a and then
        /// b. A line of only spaces is not empty and is returned. CanNext is updated in the finally
        /// block, so it is set even when a read throws.
        /// </summary>
        public string ReadLine()
        {
            string ret = null;
            try
            {
                var rec = Record as LoopGroupRecord;
                do
                {
                    ret = Reader?.ReadLine();
                } while (ret != null && (rec.IsIgnoreEmptyLine && string.Empty.Equals(ret)));
                return ret;
            }
            finally
            {
                _CanNext = ret != null;
            }
        }

        #endregion Define Method
        #region Property
        public override bool CanNext { get { return _CanNext; } }
        bool _CanNext = false;
        #endregion Property
    }
}
