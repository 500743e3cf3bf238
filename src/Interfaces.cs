/*
 * Declares the shared vocabulary of the viewer: enums for tooltip language, write requests,
 * statistic views, sequence modes and states, device results and bus types; structs that only hold
 * constant display strings; serializable structs that carry sequence, device and storage settings;
 * and the serial event delegates. Its serial flag enums reuse the numeric values of the
 * System.IO.Ports enums. IDeviceInterface ties these together: its calls take CommandInfo and
 * address bytes and report every outcome as a DeviceResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace OnePortViewer
{
    public enum ToolTipsState
    {
        None,
        German,
        English,
        Chinese
    }

    /// <summary>
    /// NoCommand is the zero value, so a field of this type that was never assigned reads as
    /// NoCommand.
    /// </summary>
    public enum WriteRequestCommand { NoCommand, StartProcess, StopProcess, FreezeProcess, UnfreezeProcess, WriteAllCommands, SaveAllCommands };

    /// <summary>
    /// All available statistic view types.
    /// </summary>
    public enum StatViewType
    {
        GaView,
        GdFiView,
        GdDfView,
        FaView,
        MoView,
        SpView
    };

    public enum StartStop { Start, Stop }

    public enum SequenceSendMode { None, Step, Run }

    /// <summary>
    /// None is the zero value and so the default of an unassigned field.
    /// </summary>
    public enum SequenceState { None, Idle, Delayed, CmdSentWriteOnly, CmdSentWriteVal, CmdSentRead, RespRec }

    /// <summary>
    /// These strings are const, so their values are copied into every assembly that uses them and a
    /// change needs that code rebuilt.
    /// </summary>
    public struct WaitString
    {
        public const string Wait = "WAIT!";
        public const string Stopped = "--------";
    }

    public struct TimeoutString
    {
        public const string TimeOut = "TIMEOUT";
    }

    public struct WaitTrigStr
    {
        public const string Record = "Start Wait Trigger";
        public const string StopWait = "Stop Wait Trigger";
        public const string StopRecord = "Stop Record";
    }

    public struct TriggerStr
    {
        public const string Rising = "Rising";
        public const string Falling = "Falling";
    }

    public struct SoftTrigStr
    {
        public const string Record = "Send Soft Trigger";
        public const string Stop = "Stop Record";
    }

    /// <summary>
    /// Every field is a string, so a default instance holds only nulls rather than empty text.
    /// </summary>
    [Serializable]
    public struct SequenceRuntimeItem
    {
        public String Index;
        public String Label;
        public String Delay;
        public String CmdStr;
        public String OutValue;
        public String ExpValue;
        public String ResValue;
        public String Status;
        public String Action;
    };

    /// <summary>
    /// Serializing this struct works only if CommandInfo is serializable as well, because the
    /// runtime serializer walks every field.
    /// </summary>
    [Serializable]
    public struct SequenceItemElement
    {
        public CommandInfo CmdInfo;
        public String Label;
        public Int32 LabelIndex;
        public String OutValue;
        public String ExpValue;
        public String Delay;
        public Int32 OnValLess;
        public Int32 OnValEq;
        public Int32 OnValGr;
        public Int32 OnResOk;
        public Int32 OnResErr;
    };

    /// <summary>
    /// LabelList and SequenceItemElementInfo are references, so copying this struct shares the same
    /// list and array between copies.
    /// </summary>
    [Serializable]
    public struct SequenceItemElementDeviceInfo //With information from CommandInfo without Submodules
    {
        public String Id;
        public String Version;
        public String HardwareTypeStr;
        public List<LabelInfo> LabelList;
        public SequenceItemElement[] SequenceItemElementInfo;
    }

    /// <summary>
    /// In a default instance both lists are null and must be created before values are added.
    /// </summary>
    public struct TempRecordedScopeData
    {
        public List<Single> Time;
        public List<Single> Data;
    }

    /// <summary>
    /// numberOfElements is unsigned, so it can never be negative; seperator is kept with that
    /// spelling, and renaming it would break code that uses the field.
    /// </summary>
    [Serializable]
    public struct StorageSettingsInfo
	{
        public Boolean readFromFile;
        public String seperator;
        public UInt32 numberOfElements;
        public Boolean addDateTimeToFileName;
        public String shortFileName;
        public Boolean autoSaveAfterRecord;
    }

    public enum StopBits
    {
        one,
        onePointFive,
        two
    };

    /// <summary>
    /// Each value equals the matching SerialData value, so a cast between the two enums keeps its
    /// meaning; the Description texts are display labels read through reflection.
    /// </summary>
    [Flags]
    public enum SerialReceived { 
        [Description("Received Chars")]
        ReceivedChars = ((int)System.IO.Ports.SerialData.Chars), 
        [Description("End of Receive")]
        EofReceived = ((int)System.IO.Ports.SerialData.Eof) };
    
    /// <summary>
    /// The values mirror SerialPinChange one for one, so a SerialPinChange cast to this type keeps
    /// its flags.
    /// </summary>
    [Flags]
    public enum SerialPinChanges
    {
        [Description("CTS Changed")]
        CtsChanged = ((int)System.IO.Ports.SerialPinChange.CtsChanged),
        [Description("DSR Changed")]
        DsrChanged = ((int)System.IO.Ports.SerialPinChange.DsrChanged),
        [Description("CD Changed")]
        CDChanged = ((int)System.IO.Ports.SerialPinChange.CDChanged),
        [Description("Break")]
        Break = ((int)System.IO.Ports.SerialPinChange.Break),
        [Description("Ring")]
        Ring = ((int)System.IO.Ports.SerialPinChange.Ring)
    };

    public delegate void SerialErrorEventHandler(object sender, SerialErrorEventArgs e);

    public delegate void SerialPinChangedEventHandler(object sender, SerialPinChangedEventArgs e);

    /// <summary>
    /// Unlike the standard serial handler, this one also passes the received bytes directly.
    /// </summary>
    public delegate void SerialReceivedEventHandler(object sender, Byte[] rxdata, SerialReceivedEventArgs e);

    /// <summary>
    /// The answer of every device and port call.
    /// </summary>
    public enum DeviceResult
    {
        Ok,
        PortOpenSuccessfull,
        PortOpenError,
        PortAlreadyOpened,
        PortNotOpened,
        PortInitError,
        PortWrongBaudrate,
        PortCloseError,
        PortAlreadyClosed,
        DeviceFound,
        DeviceCreated,
        DeviceRemoved,
        DeviceRemoveError,
        NoDevice,
        DeviceInterfaceFound,
        NoDeviceInterface,
        DeviceTimeout,
        DeviceReadWriteError,
        DeviceReadFilterError,
        DeviceCallbackError,
        WriteBadCmdERR,
        WriteBadCmdGroup
    };

    public enum HardwareType { ComPort, ModBusRtu, CanOpen, ModBus, ProfiBus };

    /// <summary>
    /// Where a device is reached: the port, its baud rate, the device's sub-address on it and the
    /// bus type.
    /// </summary>
    public struct PortInfo
    {
        public String comPort;
        public Int32 comBaudRate;
        public Byte subAddress;
        public HardwareType hardwareType;
    }

    /// <summary>
    /// A device's transport. One instance serves every device on the same port and baud rate.
    /// </summary>
    public interface IDeviceInterface
    {
        DeviceResult OpenPort();
        DeviceResult ClosePort();
        DeviceResult TestPort(Byte address, Byte subAddress);
        DeviceResult TestPort(Byte address, Byte subAddress, Int32 timeOut);
        /// <summary>
        /// The status comes back as the return value, while the read text is passed out through
        /// returnValue.
        /// </summary>
        DeviceResult ReadCommand(CommandInfo commandInfo, Byte address, Byte subAddress, out String returnValue);
        DeviceResult WriteCommand(CommandInfo commandInfo, Byte address, Byte subAddress);
        /// <summary>
        /// Unlike the overload above, this one also sends outValue along with the command.
        /// </summary>
        DeviceResult WriteCommand(CommandInfo commandInfo, Byte address, Byte subAddress, String outValue);
        DeviceResult StopAutoSend(Byte address, Byte subAddress);
        DeviceResult StartTerminalView(Device device);
        DeviceResult AddDeviceCallback(Device device);
        DeviceResult InitDeviceCallback(Device device);
        DeviceResult RemoveDeviceCallback(Device device);
    }

    /// <summary>
    /// Has no members yet; it is marked serializable so that LabelList inside a serializable struct
    /// can be serialized.
    /// </summary>
    [Serializable]
    public class LabelInfo
    {
    }
}
