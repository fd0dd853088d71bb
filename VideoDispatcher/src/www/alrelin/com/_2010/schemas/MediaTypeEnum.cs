using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace www.alrelin.com._2010.schemas
{
    [DataContract(Name = "MediaTypeEnum", Namespace = "http://www.alrelin.com/2010/schemas")]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    public enum MediaTypeEnum : int
    {
        [EnumMember]
        Audio = 0,
        [EnumMember]
        Video = 1,
        [EnumMember]
        Data = 2
    }
}
