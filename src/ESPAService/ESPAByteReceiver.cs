/*
 * Decodes the bytes of the serial ESPA link one at a time as they are passed to NewByte. A private
 * State value records how far the handshake has got. Address bytes and ENQ pairs lead to SELECTED,
 * where frame bytes are buffered and XORed into a check byte until ETX, and the byte after ETX is
 * compared against that check. Frames that pass are split into a header and identifier/data fields
 * and handed to the EspaEventHandler, while ACK, NACK and EOT replies go back through SerialCom. A
 * pause between bytes longer than the configured timeout drops the exchange back to IDLE.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;

namespace ESPAService {
    class ESPAByteReceiver: IDisposable {
        /// <summary>
        /// Two paths leave IDLE: 0x31, ENQ, 0x32, ENQ reaches SELECTED and is acknowledged, while
        /// 0x32 followed by ENQ (through DEVICE_PRESELECT) is answered with EOT and returns to
        /// IDLE.
        /// </summary>
        private enum State
        {
            IDLE,
            MASTERPRESELECT,    // ENQ not received yet
            MASTERSELECT,      // ENQ received
            PRESELECTED,        // second ENQ received
            SELECTED,           // second ENQ sent
            EXPECTING_BCC,
            DEVICE_PRESELECT    // First byte 0x02 received but no 0x01 before
        }

        /// <summary>
        /// Parse stages used only inside HandleValidMessage; None is reached after ETX.
        /// </summary>
        private enum MessageState
        {
            None,
            Header,
            DataIdentifier,
            Data
        }

        private readonly  Log log;
        private readonly  SerialCom serialCom;
        /// <summary>
        /// Bytes of the frame being received in SELECTED, control bytes included; HandleBcc clears
        /// it once the check byte has been handled.
        /// </summary>
        private readonly List<byte> message = new List<byte>();
        /// <summary>
        /// Running XOR of the frame bytes after SOH, ETX included, compared against the byte that
        /// follows ETX.
        /// </summary>
        private byte bcc = 0;
        private readonly EspaEventHandler espaEventHandler;

        /// <summary>
        /// Measures the gap since the previous byte finished being handled; NewByte restarts it at
        /// its end.
        /// </summary>
        private readonly Stopwatch stopwatch = new Stopwatch();
        private readonly long timeOutMilliseconds;
        private State state = State.IDLE;

        public
            ESPAByteReceiver(SerialCom serialCom, EspaEventHandler espaEventHandler, Log log) {
            this.serialCom = serialCom;
            this.log = log;
            this.espaEventHandler = espaEventHandler;
            stopwatch.Start();
            // A missing setting gives 40000 ms; a value that is not a whole number makes
            // long.Parse throw, so construction fails.
            timeOutMilliseconds = long.Parse(ConfigurationManager.AppSettings["IdleTimeoutMilliseconds"] ?? "40000");
        }

        public void NewByte(Byte newByte)
        {
            log.Debug(string.Format("ESPAByteReceiver: NewByte {0}", newByte), Log.ID_DATA, Log.CATEGORY_SERIAL);
            // Timing runs from the end of the previous NewByte, so only the idle gap decides the
            // timeout. The reset happens before the switch, so the late byte itself is read as a
            // fresh address byte in IDLE.
            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds > timeOutMilliseconds)
            {
                state = State.IDLE;
                log.Warning("Timeout found => reset state!", Log.ID_DATA, Log.CATEGORY_SERIAL);
            }
            switch (state)
            {
                case State.IDLE:
                    HandleAddressByte(newByte);
                    break;
                case State.DEVICE_PRESELECT:
                    HandlePreSelect(newByte);
                    break;
                case State.MASTERPRESELECT:
                    HandleSelectByte(newByte);
                    break;
                // MASTERSELECT reuses the address handler: 0x32 is expected here, and a 0x31
                // restarts the master path with an error logged.
                case State.MASTERSELECT:
                    HandleAddressByte(newByte);
                    break;
                case State.PRESELECTED:
                    HandleSelectByte(newByte);
                    break;
                case State.SELECTED:
                    HandleMessageByte(newByte);
                    break;
                case State.EXPECTING_BCC:
                    HandleBcc(newByte);
                    break;
            }
            stopwatch.Reset();
            stopwatch.Start();
        }

        /// <summary>
        /// Bytes other than ENQ are ignored and the state stays DEVICE_PRESELECT, so only an ENQ or
        /// the timeout leaves it.
        /// </summary>
        private void HandlePreSelect(byte newByte)
        {
            if (newByte == SerialCom.ENQ)
            {
                serialCom.SendEOT();
                state = State.IDLE;
                espaEventHandler.ComCompleted();
            }
        }

        /// <summary>
        /// Matching BCC: send ACK, then deliver the frame. Mismatch: send a NACK and drop it, so
        /// that the repeated frame is read alone. Either way the buffer is cleared and the next
        /// frame is awaited in SELECTED.
        /// </summary>
        private void HandleBcc(byte newByte)
        {
            if (newByte == bcc)
            {
                serialCom.SendACK();
                HandleValidMessage(message);
            }
            else
            {
                serialCom.Send1NACK();
            }
            message.Clear();
            state = State.SELECTED;
        }

        /// <summary>
        /// Parsing starts in Header, so every byte before the first STX, the leading SOH included,
        /// goes into Header. After that, an identifier ends at US and its data ends at RS. Example:
        /// after STX, the bytes 0x31 US 0x41 0x42 RS ETX give one ESPAInfoData with identifier
        /// {0x31} and data {0x41, 0x42}. The event is raised even when errors were logged.
        /// </summary>
        private void HandleValidMessage(List<byte> message)
        {
            var espaInfo = new ESPAInfo();
            var messageState = MessageState.Header; 
            var buffer = new List<byte>();
            foreach (var newByte in message)
            {
                switch (messageState){
                    case MessageState.None:
                        if (newByte == SerialCom.SOH)
                        {
                            messageState = MessageState.Header;
                        }
                        else
                        {
                            log.Error("Invalid message SOH expected, found: " + newByte, Log.ID_DATA, Log.CATEGORY_DATA);
                        }
                        break;
                    case MessageState.Header:
                        if (newByte == SerialCom.STX)
                        {
                            messageState = MessageState.DataIdentifier;
                            espaInfo.Header = buffer.ToArray();
                            buffer.Clear();
                        }
                        else
                        {
                            buffer.Add(newByte);
                        }
                        break;
                    case MessageState.DataIdentifier:
                        if (newByte == SerialCom.US)
                        {
                            messageState = MessageState.Data;
                            // A new entry is added at each US, so Last() in the Data case refers
                            // to the field whose identifier was just read.
                            espaInfo.ESPAInfoData.Add(new ESPAInfoData());
                            espaInfo.ESPAInfoData.Last().DataIdentifier = buffer.ToArray();
                            buffer.Clear();
                        }else if (newByte == SerialCom.ETX)
                        {
                            messageState = MessageState.None;
                        }
                        else
                        {
                            buffer.Add(newByte);
                        }
                        break;
                    case MessageState.Data:
                        if (newByte == SerialCom.RS)
                        {
                            messageState = MessageState.DataIdentifier;
                            espaInfo.ESPAInfoData.Last().Data = buffer.ToArray();
                            buffer.Clear();
                        }
                        else
                        {
                            buffer.Add(newByte);
                        }
                        break;
                }
            }
            espaEventHandler.HandleEvent(espaInfo);
        }

        /// <summary>
        /// Every byte is appended to message. SOH restarts the check at 0 and is not folded in, EOT
        /// returns to IDLE, and all other bytes, STX and ETX too, are XORed in. Example: SOH, 0x41,
        /// 0x42 leaves bcc at 0x03, and later bytes keep folding in. After ETX the next byte goes
        /// to HandleBcc.
        /// </summary>
        private void HandleMessageByte(byte newByte)
        {
            message.Add(newByte);
            if (newByte == SerialCom.EOT)
            {
                state = State.IDLE;
            }else if (newByte == SerialCom.SOH)
            {
                bcc = 0;
            }
            else
            {
                bcc ^= newByte;
            }
            if (newByte == SerialCom.ETX)
            {
                state = State.EXPECTING_BCC;
            }
        }

        /// <summary>
        /// 0x31 (logged as device 1) always moves to MASTERPRESELECT and logs an error unless the
        /// state was IDLE. 0x32 goes to PRESELECTED from MASTERSELECT or to DEVICE_PRESELECT from
        /// IDLE. Any other byte resets to IDLE.
        /// </summary>
        private void HandleAddressByte(byte newByte)
        {
            if (newByte == 0x31)
            {
                if (state != State.IDLE)
                {
                    log.Error("handleAddressByte: selected device 1, but state was: " + state, Log.ID_DATA, Log.CATEGORY_DATA);
                }
                state = State.MASTERPRESELECT;
            }else if (newByte == 0x32)
            {
                if (state == State.MASTERSELECT)
                {
                    state = State.PRESELECTED;
                    return;
                }

                if (state == State.IDLE)
                {
                    state = State.DEVICE_PRESELECT;
                    return;
                }
                
                log.Error("handleAddressByte: selected device 2 but state was " + state, Log.ID_DATA, Log.CATEGORY_DATA);
            }
            else
            {
                state = State.IDLE;
                log.Warning("handleAddressByte: selected device found " + newByte, Log.ID_DATA, Log.CATEGORY_DATA);
            }
        }

        /// <summary>
        /// Reached from MASTERPRESELECT and PRESELECTED. The first ENQ only advances to
        /// MASTERSELECT; the second reaches SELECTED and is the only one acknowledged. Any other
        /// byte is logged and the state is kept, so the handshake waits for an ENQ or the timeout.
        /// </summary>
        private void HandleSelectByte(byte newByte)
        {
            if (newByte == SerialCom.ENQ && state == State.MASTERPRESELECT)
            {
                state = State.MASTERSELECT;
            }else if (newByte == SerialCom.ENQ && state == State.PRESELECTED)
            {
                state = State.SELECTED;
                serialCom.SendACK();
            }
            else
            {
                log.Error("handleSelectByte: expected byte ENQ (0x05 ) but found " + newByte, Log.ID_DATA, Log.CATEGORY_DATA);
            }
        }

        /// <summary>
        /// This also disposes the EspaEventHandler passed to the constructor, so that handler
        /// cannot be relied on afterwards.
        /// </summary>
        public void Dispose()
        {
            stopwatch.Stop();
            espaEventHandler.Dispose();
        }
    }
}
