using System;
using System.Collections;
using www.alrelin.com._2010.schemas;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.IO;

namespace VideoDispatcher
{
    class SentinelXmlClass
    {
        
        public www.alrelin.com._2010.schemas.SentinelEvent sentinelEvent;
        private static Dictionary<string, string> ArmTypes = new Dictionary<string, string>() {
            {"CL", "AWAY"},
            {"NL", "HOME"},
            {"CG", "PARTIAL"}
        };

        private string EventSource = "SIA";

        public SentinelXmlClass(CidEvent cidevent, ConfigDB conf)
        {
            sentinelEvent = new www.alrelin.com._2010.schemas.SentinelEvent();

            sentinelEvent.EntityDetails = new www.alrelin.com._2010.schemas.EntityDetails();
            sentinelEvent.EntityDetails.EntityID = cidevent.Account;
            sentinelEvent.Events = new www.alrelin.com._2010.schemas.Event[1];


            www.alrelin.com._2010.schemas.Event newEvent = new www.alrelin.com._2010.schemas.Event();

            newEvent.ActivationTime = DateTime.ParseExact(cidevent.sTime, "dd/MM/yyyy HH:mm:ss", null);
            newEvent.CommsChannel = null;
            newEvent.EventSource = EventSource;
            newEvent.EventType = conf.Query("CidCodes", "Code", cidevent.EventID, "SIA");

            if(!"".Equals(newEvent.EventType))
                newEvent.EventType = newEvent.EventType.Substring(1);

            if (ArmTypes.ContainsKey(newEvent.EventType))
                newEvent.AdditionalInformation = ArmTypes[newEvent.EventType];
            
            newEvent.AlarmSystem = new AlarmSystem();
            newEvent.AlarmSystem.Zone = new Zone();
            newEvent.AlarmSystem.Zone.ZoneID = Convert.ToInt32(cidevent.Source);
            newEvent.AlarmSystem.Zone.Label = cidevent.GetSourceDesc(cidevent.Source, "Desc");

            sentinelEvent.Events[0] = newEvent;
        }

        public SentinelXmlClass(PicEvent Pic, ConfigDB conf, string AviFile)
        {
            TDB db = new TDB(conf);
            ArrayList rec = db.GetRecord("tblIN", Pic.Key);
            string sPictures = rec[6].ToString();

            sentinelEvent = new www.alrelin.com._2010.schemas.SentinelEvent();

            sentinelEvent.EntityDetails = new www.alrelin.com._2010.schemas.EntityDetails();
            sentinelEvent.EntityDetails.EntityID = rec[2].ToString();
            sentinelEvent.Events = new www.alrelin.com._2010.schemas.Event[1];

            www.alrelin.com._2010.schemas.Event newEvent = new www.alrelin.com._2010.schemas.Event();

            newEvent.ActivationTime = DateTime.ParseExact(rec[1].ToString(), "dd/MM/yyyy HH:mm:ss", null);
            newEvent.CommsChannel = null;
            newEvent.EventSource = EventSource;
            newEvent.EventType = conf.Query("CidCodes", "Code", rec[3].ToString(), "SIA");
            
            if (!"".Equals(newEvent.EventType)) 
                newEvent.EventType = newEvent.EventType.Substring(1);
            
            newEvent.AlarmSystem = new AlarmSystem();
            newEvent.AlarmSystem.Zone = new Zone();
            newEvent.AlarmSystem.Zone.ZoneID = Convert.ToInt32(rec[4].ToString());

            //Get Zon or User label for SentinelData
            string owner = conf.Query("DevOrUser", "Code", rec[3].ToString(), "Owner");
            switch (owner)
            {
                case "Device":
                    newEvent.AlarmSystem.Zone.Label  = conf.Query("DevNumber", "No", rec[4].ToString(), "Desc");
                    break;
                case "User":
                    newEvent.AlarmSystem.Zone.Label  = conf.Query("UserNumber", "No", rec[4].ToString(), "Desc");
                    break;
                default:
                    newEvent.AlarmSystem.Zone.Label = "Error";
                    break;
            }

            if (!AviFile.Equals("AviException"))
            {

                byte[] Avi = ReadFile(AviFile);
                newEvent.Media = new Media();
                newEvent.Media.Data = Avi;
                newEvent.Media.MediaType = www.alrelin.com._2010.schemas.MediaTypeEnum.Video;
                newEvent.Media.Length = Avi.Length;
                newEvent.Media.Extension = "AVI";
            }


            sentinelEvent.Events[0] = newEvent;
        }

        static byte[] ReadFile(string filePath)
        {
            byte[] buffer;
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                int length = (int)fileStream.Length;  // get file length
                buffer = new byte[length];            // create buffer
                int count;                            // actual number of bytes read
                int sum = 0;                          // total number of bytes read

                // read until Read method returns 0 (end of the stream has been reached)
                while ((count = fileStream.Read(buffer, sum, length - sum)) > 0)
                    sum += count;  // sum is a buffer offset for next reading
            }
            finally
            {
                fileStream.Close();
                File.Delete(filePath);
            }
            return buffer;
        }
    }
}


namespace www.alrelin.com._2010.schemas {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "SentinelEvent", Namespace = "http://www.alrelin.com/2010/schemas")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class SentinelEvent : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private EntityDetails EntityDetailsField;
        
        private Event[] EventsField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public EntityDetails EntityDetails {
            get {
                return this.EntityDetailsField;
            }
            set {
                this.EntityDetailsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public Event[] Events {
            get {
                return this.EventsField;
            }
            set {
                this.EventsField = value;
            }
        }
    }
    


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "EntityDetails", Namespace = "http://www.alrelin.com/2010/schemas")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class EntityDetails : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string EntityIDField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string EntityID {
            get {
                return this.EntityIDField;
            }
            set {
                this.EntityIDField = value;
            }
        }
    }
    


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Event", Namespace="http://www.alrelin.com/2010/schemas")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class Event : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private System.DateTime ActivationTimeField;

        private string AdditionalInformationField;

        private AlarmSystem AlarmSystemField;
        
        private System.Nullable<CommsTypeEnum> CommsChannelField;
        
        private string EventSourceField;
        
        private string EventTypeField;
        
        private Location[] LocationsField;
        
        private Media MediaField;
        
        private Media[] MultipleMediaField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public System.DateTime ActivationTime {
            get {
                return this.ActivationTimeField;
            }
            set {
                this.ActivationTimeField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AdditionalInformation {
            get {
                return this.AdditionalInformationField;
            }
            set {
                this.AdditionalInformationField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public AlarmSystem AlarmSystem {
            get {
                return this.AlarmSystemField;
            }
            set {
                this.AlarmSystemField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<CommsTypeEnum> CommsChannel {
            get {
                return this.CommsChannelField;
            }
            set {
                this.CommsChannelField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string EventSource {
            get {
                return this.EventSourceField;
            }
            set {
                this.EventSourceField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string EventType {
            get {
                return this.EventTypeField;
            }
            set {
                this.EventTypeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Location[] Locations {
            get {
                return this.LocationsField;
            }
            set {
                this.LocationsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Media Media {
            get {
                return this.MediaField;
            }
            set {
                this.MediaField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Media[] MultipleMedia {
            get {
                return this.MultipleMediaField;
            }
            set {
                this.MultipleMediaField = value;
            }
        }
    }
}
