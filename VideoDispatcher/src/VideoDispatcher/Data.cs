/*
 * Shared definitions for the dispatcher: numeric codes for two-way panel commands, replies and
 * acknowledgements, structs for panel state and mail settings, and the contracts that panel
 * holders, the form and the receiver implement. Most enums give explicit Int32 values, so
 * renumbering a member changes what an existing number means.
 */
using System;
using System.Collections.Generic;
using TCPServerTutorial;
using System.Net.Sockets;
using System.Data.Linq;

namespace VideoDispatcher
{
    public enum TMsgType : Int32
    {
        gprsV2WayCommand = 129,
        gprsV2WayReply = 130
    }


    /// <summary>
    /// Values 1 to 7 match TMtxmlRemoteCmd member for member, so the same integer names the same
    /// command in both; Unknown (0) has no counterpart there.
    /// </summary>
    public enum TGprsV2WayCmd : Int32
    {
        Unknown = 0,
        disarm = 1,
        armAway = 2,
        armHome = 3,
        armPartial = 4,
        RemoteLookIn = 5,
        PgmOnOff = 6,
        RemoteConnection = 7
    }

    /// <summary>
    /// These codes do not line up with TMtxmlRemoteCmdReply by a fixed offset, because that enum
    /// keeps a slot for Picture_from_zone: SystemNotReady is 4 here and 1104 there, but
    /// ActionNotAllowed is 5 here and 1106 there.
    /// </summary>
    public enum TGprsv2WayCmdReply : Int32
    {
        OperationSucceeded = 1,
        OperationFailed = 2,
        OperationTimeout = 3,
        SystemNotReady = 4,
        ActionNotAllowed = 5,
        ArmedAway = 6,
        ArmedHome = 7,
        ArmedPartial = 8,
        Disarmed = 9,
        /// <summary>
        /// The failure codes jump from 9 to 16, leaving 10 to 15 unused.
        /// </summary>
        ArmAwayFailed = 16,
        ArmHomeFailed = 17,
        ArmPartFailed = 18
    }

    public enum TTwoWayAck : Int32
    {
        Ack = 4097,
        Nack = 4098,
        ActionNotSupported = 4099,
        WrongParameter = 4100,
        CommandCodeNotValid = 4101,
        Busy = 4102
    }
    /// <summary>
    /// Repeats every TTwoWayAck code with the same numbers (4097 to 4102) and adds Supervision.
    /// </summary>
    public enum TMtxmlMisc : Int32
    {
        Ack = 4097,
        Nack = 4098,
        ActionNotSupported = 4099,
        WrongParameter = 4100,
        CommandCodeNotValid = 4101,
        Busy = 4102,
        Supervision = 4113
    }
    enum TItemType
    {
        CommandToPanel = 0,
        GetPanelInfo = 1
    }

    enum TMtxmlCmd : Int32
    {
        Say_Hello = 1,
        Get_Server_Config = 2
    }

    enum TMtxmlRemoteCmd : Int32
    {
        Disarm = 1,	//Disarms the control panel
        Arm_Away = 2,	//Sets the control panel to "away" arming mode
        Arm_Home = 3,	//Sets control to "home" arming mode
        Arm_Partial = 4,	//Sets control to "partial" arming mode
        Remote_LookIn = 5,	//Returns a stream containing a video image
        PGM_OnOff = 6,	//Turns the PGM output on
        RemoteConnection = 7,//Checks the status of the panel.
        /// <summary>
        /// At 107, this lies outside the 1 to 7 range shared with TGprsV2WayCmd, so it has no match
        /// there.
        /// </summary>
        Panel_State_Request = 107	// Request panel state
    }

    enum TMtxmlRemoteCmdReply : Int32
    {
        Operation_succeed = 1101,	//The operation succeeded.
        Operation_failed = 1102,	//The operation failed.
        Operation_timeout = 1103,
        System_not_ready = 1104,
        Picture_from_zone = 1105,
        Action_not_allowed = 1106,
        Armed_Away = 1107,
        Armed_Home = 1108,
        Armed_Partial = 1109,
        Disarmed = 1110,	//The control panel is disarmed.
        Arm_away_failed = 1111, // "Arm Away" operation failed.
        Arm_home_failed = 1112, // "Arm Home" operation failed.
        Arm_part_failed = 1113, // "Arm Partial" operation failed.
        Panel_State_Reply = 1201
    }

    enum SurgardType : Int32
    {
        IP = 0,
        /// <summary>
        /// Serial takes the implicit value 1.
        /// </summary>
        Serial
    }

    /// <summary>
    /// Per-panel snapshot passed to the CMS server's AddToQ; as a struct, its strings default to
    /// null and its flags to false until assigned.
    /// </summary>
    public struct PanelStateStruct
    {
        public bool PanelExists;
        public bool Connected; // tcp debug info
        public bool Support2Way;
        public String AccountId;
        public String CommandNumber;
        public TPanelType panelType;
    }

    public struct SwapReason
    {
        public String Range_Remark;
        public String ChannelId;
    }

    /// <summary>
    /// Members after NotDefined number implicitly: AlarmView is 1, Guardian 2 and AVR 3.
    /// </summary>
    public enum TPanelType : int
    {
        NotDefined = 0,
        AlarmView,
        Guardian,
        AVR
    }

    /// <summary>
    /// Finds panels by account id and sends raw bytes over a panel's TcpClient.
    /// </summary>
    interface iPanelsHolder
    {
        void sendBytes(TcpClient a_Panel, byte[] a_Data);
        PanelData getPanel(string a_AccountId);
        List<PanelData> getPanelsList();
    }

    interface interForm
    {
        void addGuiRec(BaseEvent BE);
        void AddDBRec(BaseEvent BE);
        void AddItem2ComQ(BaseEvent BE);
        Boolean checkInternetConnection();
    }
    public interface Receiver
    {
        void addDebugLine(String text);
        void AddItemCommQ(BaseEvent BE);
        void addEvent(BaseEvent ev);
        void CustomCmsCommand(IpReceiver.CMSServers.CustomCommandEnum Command);
    }
    public struct SmtpHostData
    {
        public String HostAddress;
        public int Port;
        public String Login;
        public String Password;
        public Boolean EnableSSL;
        public String EmailAddress;
    }

    public struct EmailAccountData 
    {
        public String AccountId;
        public Boolean sendEmails;
        public Boolean sendAlarmReport;
        public Boolean sendAlarmRestoreReport;
        public Boolean sendArmDisarmReport;
        public Boolean sendPowerReport;
        public Boolean sendServiceReport;
        public EmailContactData[] Contacts;
    }

    /// <summary>
    /// Per-contact flags; EmailAccountData holds an array of these, which is null until assigned.
    /// </summary>
    public struct EmailContactData
    {
        public String Email;
        public Boolean sendEventReport;
        public Boolean sendVisualReport;
    }
}
