/*
 * Loops over the file names in one directory, one file per pass. The constructor builds the list
 * and reads one name ahead into Next. Each Prepare moves Next into Current and optionally
 * publishes it to a variable. Cleanup then reads the following name and decides whether another
 * pass follows.
 */
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models
{
    class DirectoryFileRowOperater : AbstractLoopParameter, IDisposable
    {
        public DirectoryFileRowOperater( IOperateParameter baseParameter ) : base( baseParameter )
        {
            // Declared outside the try so the wrapping error message can show the path that
            // failed.
            string expandedPath = null;
            try
            {
                if( !( Record is LoopGroupRecord record ) )
                {
                    // Caught below and rethrown inside the message-bearing Exception like any
                    // other failure here.
                    throw new ArgumentException();
                }

                expandedPath = CAPluginUtils.GetVarExpansionString( record.DirectoryPath, VariableParameters );

                if( record.UseRelativePath )
                {
                    // Relative directories are resolved against the plan file's location.
                    expandedPath = LoopDataModel.GetAbsolutePath( expandedPath, PlanFilePath );
                }

                // Directory.GetFiles lists only the top directory. Names are stripped of their
                // directory part, so the variable receives "a.txt" rather than a full path.
                Files = Directory.GetFiles( expandedPath )?.Select( f => Path.GetFileName( f ) ).GetEnumerator();
                // Primes the look-ahead so the first Prepare already has a file.
                Next = ReadNext();
            }
            catch( Exception ex )
            {
                throw new Exception( $"[{ expandedPath }]の読み込みで問題が発生しました。", ex );
            }
        }

        public override void Dispose()
        {
        }

        public override void Prepare()
        {
            // No pending name means the loop is finished; CanNext is forced false.
            if( Next == null )
            {
                _CanNext = false;
                return;
            }

            Current = Next;

            if( !string.IsNullOrEmpty( LoopRecord.DirectoryDataVariable?.Name ) )
            {
                VariableParameters[ LoopRecord.DirectoryDataVariable.Name ] = Current;
            }
        }

        /// <summary>
        /// For a directory holding a.txt and b.txt: construction sets Next=a.txt, Prepare sets
        /// Current=a.txt, and Cleanup reads b.txt and returns GotoReport. The loop ends once
        /// ReadNext yields null, which returns NextStep.
        /// </summary>
        public override OperationResult Cleanup()
        {
            Next = ReadNext();
            if( Next == null )
            {
                Dispose();
                return OperationResult.NextStep;
            }

            return OperationResult.GotoReport;
        }

        private IEnumerator<string> Files { get; set; }
        public string Current { get; set; } = null;
        public string Next { get; set; } = null;
        public string ReadNext()
        {
            // CanNext mirrors whether the enumerator still had an item on the latest read.
            _CanNext = Files.MoveNext();

            return Files.Current;
        }

        private bool _CanNext = false;
        public override bool CanNext => _CanNext;
    }
}
