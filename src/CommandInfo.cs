using System;

namespace OnePortViewer
{
    /// <summary>
    /// One command of Config\CommandInfoList.txt, built from the 17 cells of its record. MinValue and
    /// MaxValue are not cells of the command: the device rows set them.
    /// </summary>
    public class CommandInfo
    {
        public String Name;
        public String CmdGroup;
        public String CmdTxt;
        public String ShortDesc;
        public String Unit;
        public String CmdAccess;
        public String CmdAccessType;
        public String COMCmd;
        public String COMStartStr;
        public String COMEndStr;
        public String MODbus;
        public String CANopen;
        public String PROFIbus;
        public String Protect;
        public String SaveCmd;
        public String TimeoutMS;
        public String Color;
        public String MinValue;
        public String MaxValue;

        public CommandInfo()
        {
        }

        public CommandInfo(String[] cells)
        {
            Name = cells[0];
            CmdGroup = cells[1];
            CmdTxt = cells[2];
            ShortDesc = cells[3];
            Unit = cells[4];
            CmdAccess = cells[5];
            CmdAccessType = cells[6];
            COMCmd = cells[7];
            COMStartStr = cells[8];
            COMEndStr = cells[9];
            MODbus = cells[10];
            CANopen = cells[11];
            PROFIbus = cells[12];
            Protect = cells[13];
            SaveCmd = cells[14];
            TimeoutMS = cells[15];
            Color = cells[16];
        }
    }

    /// <summary>
    /// A record of Config\CommandGroupsList.txt (2 cells): the group's name comes first.
    /// </summary>
    public class CommandGroup
    {
        public String Name;

        public CommandGroup(String[] cells)
        {
            Name = cells[0];
        }
    }

    /// <summary>
    /// A record of Config\DeviceInfoList.txt (14 cells): one command that a device ID offers over
    /// one interface, with its limits on that device. The cells after the first seven are not read.
    /// </summary>
    public class DeviceInfo
    {
        public String ID;
        public String Family;
        public String Interface;
        public String CmdGroup;
        public String CName;
        public String Min;
        public String Max;

        public DeviceInfo(String[] cells)
        {
            ID = cells[0];
            Family = cells[1];
            Interface = cells[2];
            CmdGroup = cells[3];
            CName = cells[4];
            Min = cells[5];
            Max = cells[6];
        }
    }

    /// <summary>
    /// A record of Config\HardwareInfo.txt (8 cells): a device family and its trademark. The cells
    /// after the first two are not read.
    /// </summary>
    public class HardwareInfo
    {
        public String family;
        public String Trademark;

        public HardwareInfo(String[] cells)
        {
            family = cells[0];
            Trademark = cells[1];
        }
    }
}
