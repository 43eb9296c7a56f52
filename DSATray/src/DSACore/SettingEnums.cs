namespace DSACore {
    using System.Runtime.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="LanguageSetting", Namespace="http://schemas.datacontract.org/2004/07/DSACore")]
    public enum LanguageSetting : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SystemDefault = -1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        En = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Fr = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        De = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Es = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        It = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PtBr = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ja = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ru = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ko = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ZhCn = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ZhTw = 10,
    }
}

namespace DSACore {
    /// <summary>
    /// Auto-check frequency.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="AutoCheckScanFrequency", Namespace="http://schemas.datacontract.org/2004/07/DSACore")]
    public enum AutoCheckScanFrequency : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Never = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Daily = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Weekly = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Monthly = 3,
    }
}
