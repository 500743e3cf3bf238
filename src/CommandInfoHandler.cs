/*
 * Loads four tables of hardware, command-group, command and device records from text files under
 * Config and answers lookups over them for a chosen hardware type and device ID. InitInfoLists
 * must run first; it fills each list through a Read method that pulls fixed-size groups of table
 * cells with StringsFromHTML and turns each group into one record. The group and command queries
 * filter the device rows by ID and interface name, then use those rows to pick matching command
 * groups, or to copy matching command records together with each row's limits. The lists change
 * only when InitInfoLists runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace OnePortViewer
    {
    public class CommandInfoHandler
        {
        #region Variable Definitions
            /// <summary>
            /// Record lists are created empty in the constructor and filled by InitInfoLists, so
            /// the filter queries return empty arrays instead of failing when called before the
            /// files are read.
            /// </summary>
            List<HardwareInfo> hardwareInfoList;
            List<CommandGroup> commandGroupsList;
            List<CommandInfo> commandInfoList;
            List<DeviceInfo> deviceInfoList;
            /// <summary>
            /// Interface names compared exactly, case included, with DeviceInfo.Interface to choose
            /// the device rows for each hardware type.
            /// </summary>
            private const string m_CANopenStr = "CANopen";
            private const string m_SerialCOMStr = "SerialCmd";
            private const string m_ModbusUDPStr = "ModbusUDP";
            private const string m_ProfiBus = "ProfiBus";
        #endregion
        /*******************************************************************
        \***************Initialization Handling*****************************
        *******************************************************************/
        #region Initialization Handling
            public CommandInfoHandler()
            {
                hardwareInfoList = new List<HardwareInfo>();
                commandGroupsList = new List<CommandGroup>();
                commandInfoList = new List<CommandInfo>();
                deviceInfoList = new List<DeviceInfo>();
            }

            /*********************************************************************
            * Function name: InitInfoLists
            */
            /** \brief	Function to read all info lists
             *
             * \return	true if successfull
             */
            public bool InitInfoLists()
            {
                // The files are read in this order and the first exception stops the sequence, so
                // the lists after it keep their previous contents. The exception is swallowed and
                // only false is reported; for example, a missing device file leaves the device
                // list as it was while the other three have already been reloaded.
                try
                {
                    this.ReadHardwareInfoList();
                    this.ReadCommandGroupsList();
                    this.ReadCommandInfoList();
                    this.ReadDeviceInfoList();
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Collects the next numberOfLinesToRead cell lines from the reader, skipping any line
            /// that does not begin with a tab followed by &lt;td&gt;, and strips the cell tags to
            /// keep the cell text. The reader's position carries over between calls, so successive
            /// calls walk through the file one record at a time.
            /// </summary>
            private string[] StringsFromHTML(System.IO.StreamReader file, int numberOfLinesToRead)
            {
                String line = null;
                int foundLines = 0;
                string[] retString = new string[numberOfLinesToRead];

                // The count is checked before ReadLine, so no line past the last needed cell is
                // consumed and the next call starts right after this record.
                while(((foundLines < numberOfLinesToRead)) && ((line = file.ReadLine()) != null))
                {
                    if(line.StartsWith("\t<td>"))
                    {
                        // Replace removes every occurrence in the line, not only the leading tag,
                        // so any of these tags inside the cell text is removed as well.
                        line = line.Replace("\t<td>", "");
                        line = line.Replace("</td>", "");
                        retString[foundLines] = line;
                        foundLines++;
                    }
                }
                // line is null only when the file ended before the group was full. A partly read
                // record at the end is dropped, and null tells the caller to stop. Example: with 8
                // cells per record and 20 cell lines, two records are returned and the third call
                // returns null, discarding 4 cells.
                if(line == null)
                {
                    return null;
                }
                else if(foundLines != numberOfLinesToRead)
                {
                    MsgBox.Show("Bad file");
                    return null;
                }
                return retString;
            }

            /*********************************************************************
            * Function name: ReadCommandInfoList
            */
            /** \brief	Reads the command infostructure from an Html-file
             *
             * \return	void
             */
            private void ReadCommandInfoList()
            {
                String[] commandDescription;
                const int lineCount = 17;
                // The path is relative to the process's current directory. A missing file throws
                // here, before the list is cleared, so the old contents survive.
                System.IO.StreamReader file = new System.IO.StreamReader("Config\\CommandInfoList.txt");

                commandInfoList.Clear();
                while((commandDescription = StringsFromHTML(file, lineCount)) != null)
                    {
                    this.commandInfoList.Add(new CommandInfo(commandDescription));
                    }
                file.Close();
                // The first record read is always discarded. If the file holds no complete record,
                // the list is empty and RemoveAt throws ArgumentOutOfRangeException, which
                // InitInfoLists turns into false.
                this.commandInfoList.RemoveAt(0);
            }

            private void ReadDeviceInfoList()
            {
                String[] deviceDescription;
                // Device records are 14 cells each and follow the same open, read, close and
                // drop-first-record sequence as the command list.
                const int lineCount = 14;
                System.IO.StreamReader file = new System.IO.StreamReader("Config\\DeviceInfoList.txt");
                deviceInfoList.Clear();
                while((deviceDescription = StringsFromHTML(file, lineCount)) != null)
                {
                    this.deviceInfoList.Add(new DeviceInfo(deviceDescription));
                }
                file.Close();
                this.deviceInfoList.RemoveAt(0);
            }

            /*********************************************************************
            * Function name: ReadCommandGroupsList
            */
            /** \brief	Reads the available command group infos
             *
             * \return	void
             */
            private void ReadCommandGroupsList()
            {
                String[] CommanGroupDescription;
                // Command group records are 2 cells each. Their order in the file sets the order
                // of the names returned by GetFilteredCommandGroupList.
                const int lineCount = 2;
                System.IO.StreamReader file = new System.IO.StreamReader("Config\\CommandGroupsList.txt");
                this.commandGroupsList.Clear();
                while((CommanGroupDescription = StringsFromHTML(file, lineCount)) != null)
                {
                    this.commandGroupsList.Add(new CommandGroup(CommanGroupDescription));
                }
                file.Close();
                this.commandGroupsList.RemoveAt(0);
            }

            /*********************************************************************
            * Function name: ReadHardwareInfoList
            */
            /** \brief	Reads the handware info
             *
             * \return	void
             */
            private void ReadHardwareInfoList()
            {
                String[] hardwareDescription;
                // Hardware records are 8 cells each. GetDeviceName later searches them by family.
                const int lineCount = 8;
                System.IO.StreamReader file = new System.IO.StreamReader("Config\\HardwareInfo.txt");
            
                this.hardwareInfoList.Clear();
                while((hardwareDescription = StringsFromHTML(file, lineCount)) != null)
                {
                    this.hardwareInfoList.Add(new HardwareInfo(hardwareDescription));
                }
                file.Close();
                this.hardwareInfoList.RemoveAt(0);
            }
            #endregion
        /*******************************************************************************
        \**********Handling of Command Groups*******************************************
        *******************************************************************************/
        #region Handling of Command Groups
            public String[] GetFilteredCommandGroupList(HardwareType hardwareType, String deviceID)
            {
                // A type with no case here gets null.
                List<DeviceInfo> filteredDevices = null;
                List<String> tmpList;
                switch(hardwareType)
                {
                    case HardwareType.CanOpen:
                        // CANopen, Modbus and ProfiBus rows in the Communication group are left
                        // out, while serial rows keep every group.
                        filteredDevices = this.deviceInfoList.FindAll(devInf => ((devInf.ID == deviceID) && (devInf.Interface == m_CANopenStr) && (devInf.CmdGroup != "Communication")));
                        break;
                    case HardwareType.ComPort:
                        filteredDevices = this.deviceInfoList.FindAll(devInf => ((devInf.ID == deviceID) && (devInf.Interface == m_SerialCOMStr)));
                        break;
                    case HardwareType.ModBusRtu:
                    // Both Modbus hardware types select rows whose interface is the ModbusUDP
                    // string.
                    case HardwareType.ModBus:
                        filteredDevices = this.deviceInfoList.FindAll(devInf => ((devInf.ID == deviceID) && (devInf.Interface == m_ModbusUDPStr) && (devInf.CmdGroup != "Communication")));
                        break;
                    case HardwareType.ProfiBus:
                        filteredDevices = this.deviceInfoList.FindAll(devInf => ((devInf.ID == deviceID) && (devInf.Interface == m_ProfiBus) && (devInf.CmdGroup != "Communication")));
                        break;

                }
                if(filteredDevices != null)
                {
                    tmpList = new List<string>();
                    // Walks the group list rather than the device rows, so each group name appears
                    // once and in file order even when many rows share it. A name listed twice in
                    // the group file is returned twice. An empty array means the device has no
                    // rows for this interface.
                    foreach(CommandGroup cg in this.commandGroupsList)
                    {
                        if(filteredDevices.Exists(dInf => dInf.CmdGroup == cg.Name))
                        {
                            tmpList.Add(cg.Name);
                        }
                    }
                    return tmpList.ToArray();
                }
                return null;
            }

            /// <summary>
            /// Selects the command records that the device supports on the given interface, using
            /// the same device-row filter as GetFilteredCommandGroupList. A hardware type with no
            /// case returns null.
            /// </summary>
            public CommandInfo[] GetFilteredCommandInfoList(HardwareType hardwareType, String deviceID)
            {
                List<DeviceInfo> filteredDevices = null;
                switch(hardwareType)
                {
                    case HardwareType.CanOpen:
                        filteredDevices = this.deviceInfoList.FindAll(devInf => ((devInf.ID == deviceID) && (devInf.Interface == m_CANopenStr) && (devInf.CmdGroup != "Communication")));
                        break;
                    case HardwareType.ComPort:
                        filteredDevices = this.deviceInfoList.FindAll(devInf => ((devInf.ID == deviceID) && (devInf.Interface == m_SerialCOMStr)));
                        break;
                    case HardwareType.ModBusRtu:
                    case HardwareType.ModBus:
                        filteredDevices = this.deviceInfoList.FindAll(devInf => ((devInf.ID == deviceID) && (devInf.Interface == m_ModbusUDPStr) && (devInf.CmdGroup != "Communication")));
                        break;
                    case HardwareType.ProfiBus:
                        filteredDevices = this.deviceInfoList.FindAll(devInf => ((devInf.ID == deviceID) && (devInf.Interface == m_ProfiBus) && (devInf.CmdGroup != "Communication")));
                        break;
                }

                if(filteredDevices != null)
                {
                    // Pairs every filtered device row with every command record and keeps the
                    // pairs whose CName equals the command Name, so the cost grows with rows times
                    // commands. Each kept pair yields a new CommandInfo holding the command's
                    // fields and the row's Min and Max. For example, two rows with CName X and one
                    // command X give two results, each with its own limits. Results follow
                    // device-row order.
                    var joined = from deviceInfo in filteredDevices
                                 from commandInfo in commandInfoList
                                 select new { deviceInfo, commandInfo };

                    // using anonymous type for intermediate result:
                    var joined2 = from e in joined
                                  where e.deviceInfo.CName == e.commandInfo.Name
                                  select new CommandInfo()
                                  {
                                      CANopen = e.commandInfo.CANopen,
                                      CmdAccess = e.commandInfo.CmdAccess,
                                      CmdAccessType = e.commandInfo.CmdAccessType,
                                      CmdGroup = e.commandInfo.CmdGroup,
                                      CmdTxt = e.commandInfo.CmdTxt,
                                      Color = e.commandInfo.Color,
                                      COMCmd = e.commandInfo.COMCmd,
                                      COMEndStr = e.commandInfo.COMEndStr,
                                      COMStartStr = e.commandInfo.COMStartStr,
                                      MODbus = e.commandInfo.MODbus,
                                      Name = e.commandInfo.Name,
                                      PROFIbus = e.commandInfo.PROFIbus,
                                      Protect = e.commandInfo.Protect,
                                      SaveCmd = e.commandInfo.SaveCmd,
                                      ShortDesc = e.commandInfo.ShortDesc,
                                      TimeoutMS = e.commandInfo.TimeoutMS,
                                      Unit = e.commandInfo.Unit,
                                      MinValue = e.deviceInfo.Min,
                                      MaxValue = e.deviceInfo.Max
                                  };

                    return joined2.ToArray();

                }
                return null;
            }

            /// <summary>
            /// The parameter hides the field of the same name, so only the passed array is
            /// filtered. Group names are compared exactly. Null input returns null, and no match
            /// returns an empty array.
            /// </summary>
            public CommandInfo[] GetFilteredCommandInfoListForGroup(CommandInfo[] commandInfoList, String commandGroup)
            {
                IEnumerable<CommandInfo> commandInfoResults;
                if(commandInfoList != null)
                {
                    commandInfoResults = from commandInfo in commandInfoList
                                         where ((commandGroup == commandInfo.CmdGroup))
                                         select commandInfo;
                    return commandInfoResults.ToArray();
                }
                return null;
            }

            private String GetFamilyName(String deviceID)
            {
                // Takes the first device row with this ID and expects such a row to exist.
                return this.deviceInfoList.Find(devInf => (devInf.ID == deviceID)).Family;
            }

            public String GetDeviceName(String deviceID)
            {
                // Resolves the name in two steps: the first device row with the ID gives the
                // family, then the first hardware record of that family gives Trademark. Both
                // lookups expect a match.
                String familyName = this.deviceInfoList.Find(devInf => (devInf.ID == deviceID)).Family;
                return this.hardwareInfoList.Find(hdwInf => (hdwInf.family == familyName)).Trademark;
            }

            public CommandInfo[] GetCommandInfoList()
            {
                // Returns a new array, so adding or removing entries on it leaves the handler's
                // list unchanged.
                return this.commandInfoList.ToArray();
            }
            #endregion
        }
    }
