using System.Linq;
using System.Collections.Generic;
using Olfactometer.Base;

namespace Olfactometer.Evo
{
    /// <summary>
    /// Evo-specific memory description
    /// </summary>
    public class EvoMemory : MemoryBase
    {
        /// <summary>
        ///  memorybank on the device to use for storage of bridge level variables
        /// </summary>
        private const byte MemoryBank = 2;

        /// <summary>
        /// lock protecting access to the request queue
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// queue holding the cell addresses to read in async. reply to memory read commands
        /// </summary>
        private readonly Queue<int> _cellRequests = new Queue<int>();

        /// <summary>
        /// Initialize bridge memory
        /// </summary>
        public EvoMemory()
        {
            // 56 cells, 0 to 55; CheckAccess decides which cell indices are accepted before any
            // write to this array.
            _memory = new int[56];
        }

        /// <summary>
        /// Write value to memory and EEPROM, if requested
        /// </summary>
        /// <param name="cell">the memory cell to write to</param>
        /// <param name="value">the signed integer value to write</param>
        /// <param name="memLoc">target for the write, volatile ram or non-volatile EEPROM</param>
        /// <param name="updateImage">write the image data, too, or leave image intact?</param>
        public override void WriteCell(int cell, int? value, MemoryLocation memLoc, bool updateImage = true)
        {
            // A null value does nothing at all: no command is sent and the image is left as it is.
            if (CheckAccess(cell) && value.HasValue)
            {
                // write API command object
                var writeCommand = new TMCLCommand
                {
                    CommandID = TMCL_COMMAND.SET_GLOBAL_PARAMETER,
                    Type = (byte) cell,
                    MotorOrBank = MemoryBank,
                    Value = value.Value
                };

                // store API command object
                var storeCommand = new TMCLCommand
                {
                    CommandID = TMCL_COMMAND.STORE_GLOBAL_PARAMETER,
                    Type = (byte)cell,
                    MotorOrBank = MemoryBank,
                };

                //write to memory
                OnCommandEvent(new CommandEventArgs(writeCommand));

                // and store it to EEPROM
                if (memLoc == MemoryLocation.EEPROM)
                {
                    // The store is queued after the set, so the EEPROM receives the value just
                    // written to RAM.
                    OnCommandEvent(new CommandEventArgs(storeCommand));
                }

                

                Logger.Info($"Writing 0x{value:x8} to cell {cell}, target location {memLoc}");

                // and update image
                if (updateImage)
                {
                    // The image is updated right away, before the device has confirmed the write.
                    _memory[cell] = value.Value;
                }
            }
        }

        /// <summary>
        /// Read back value from memory
        /// </summary>
        /// <param name="cell">the memory cell to read from</param>
        /// <param name="memLoc">target for the read, volatile ram or non-volatile EEPROM</param>
        public override void ReadCell(int cell, MemoryLocation memLoc)
        {
            if (CheckAccess(cell))
            {
                // read API command object 
                var readCommand = new TMCLCommand
                {
                    CommandID = TMCL_COMMAND.GET_GLOBAL_PARAMETER,
                    Type = (byte) cell,
                    MotorOrBank = MemoryBank,
                };

                // restore API command object
                var restoreCommand = new TMCLCommand
                {
                    CommandID = TMCL_COMMAND.RESTORE_GLOBAL_PARAMETER,
                    Type = (byte) cell,
                    MotorOrBank = MemoryBank,
                };

                // fetch from EEPROM
                if (memLoc == MemoryLocation.EEPROM)
                {
                    // The restore is queued before the read, so the read returns the value just
                    // loaded from EEPROM into RAM.
                    OnCommandEvent(new CommandEventArgs(restoreCommand));
                }

                lock (_lock)
                {
                    // The cell is queued before the read is sent, so the reply handler always
                    // finds the cell it belongs to.
                    _cellRequests.Enqueue(cell);                    
                }
                
                
                // read from memory
                OnCommandEvent(new CommandEventArgs(readCommand, this, OnActorFeedback));
            }
        }

        /// <summary>
        /// called in case of a reply event from the device layer
        /// </summary>
        /// <param name="e">feedback object with memory payload</param>
        protected void OnActorFeedback(ActorFeedbackEventArgs e)
        {
            // Replies come back in request order, so dequeuing the oldest cell pairs each value
            // with the cell it was read from.
            if (e.Reply.CommandID == TMCL_COMMAND.GET_GLOBAL_PARAMETER)
            {
                lock (_lock)
                {
                    // we can only have replies for things we know we sent, so we dont do some invalid stuff here...
                    if (_cellRequests.Any())
                    {
                        var cell = _cellRequests.Dequeue();

                        Logger.Info($"read 0x{e.Reply.Value:x8} from cell {cell}");
                        // store and done
                        _memory[cell] = e.Reply.Value;
                    }
                    else
                    {
                        Logger.Warn("memory reply without cell enqueued!");
                    }
                }
            }
            else
            {
                Logger.Error($"unexpected reply in memory actor {e.Reply}");
            }
        }
    }
}
