namespace www.alrelin.com._2010.schemas {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "AlarmSystem", Namespace = "http://www.alrelin.com/2010/schemas")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class AlarmSystem : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private Zone ZoneField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Zone Zone {
            get {
                return this.ZoneField;
            }
            set {
                this.ZoneField = value;
            }
        }
    }
    


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "Zone", Namespace = "http://www.alrelin.com/2010/schemas")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class Zone : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private int ZoneIDField;
        
        private string LabelField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public int ZoneID {
            get {
                return this.ZoneIDField;
            }
            set {
                this.ZoneIDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Label {
            get {
                return this.LabelField;
            }
            set {
                this.LabelField = value;
            }
        }
    }
    


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "Media", Namespace = "http://www.alrelin.com/2010/schemas")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class Media : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private byte[] DataField;
        
        private string ExtensionField;
        
        private int LengthField;
        
        private MediaTypeEnum MediaTypeField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public byte[] Data {
            get {
                return this.DataField;
            }
            set {
                this.DataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Extension {
            get {
                return this.ExtensionField;
            }
            set {
                this.ExtensionField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Length {
            get {
                return this.LengthField;
            }
            set {
                this.LengthField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public MediaTypeEnum MediaType {
            get {
                return this.MediaTypeField;
            }
            set {
                this.MediaTypeField = value;
            }
        }
    }
    


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "Location", Namespace = "http://www.alrelin.com/2010/schemas")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class Location : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }
    


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "CommsTypeEnum", Namespace = "http://www.alrelin.com/2010/schemas")]
    public enum CommsTypeEnum : int {
    }
    


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "SentinelEventResponse", Namespace = "http://www.alrelin.com/2010/schemas")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class SentinelEventResponse : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string MessageField;
        
        private bool SuccessField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message {
            get {
                return this.MessageField;
            }
            set {
                this.MessageField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public bool Success {
            get {
                return this.SuccessField;
            }
            set {
                this.SuccessField = value;
            }
        }
    }
    


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://www.alrelin.com/2010/schemas", ConfigurationName = "www.alrelin.com._2010.schemas.IEventProcessor")]
    public interface IEventProcessor {
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.alrelin.com/2010/schemas/IEventProcessor/SendEvent", ReplyAction = "http://www.alrelin.com/2010/schemas/IEventProcessor/SendEventResponse")]
        SentinelEventResponse SendEvent(SentinelEvent sentinelEvent);
    }
    


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public interface IEventProcessorChannel : IEventProcessor, System.ServiceModel.IClientChannel {
    }
    


    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public partial class EventProcessorClient : System.ServiceModel.ClientBase<IEventProcessor>, IEventProcessor {
        
        public EventProcessorClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SentinelEventResponse SendEvent(SentinelEvent sentinelEvent) {
            return base.Channel.SendEvent(sentinelEvent);
        }
    }
}
