/*
 * Declares two data-contract enumerations, for area units and an audio-on mode, whose members are
 * serialized by name through EnumMember.
 */
using System.Runtime.Serialization;

namespace CommonLib.Classes
{
  #region Enumerations
  [DataContract] public enum
  AreaUnits
  {
    #region Members

    [EnumMember]
    cm2,
    [EnumMember]
    mm2, 
    [EnumMember]
    in2,
    [EnumMember]
m2 
    #endregion Members
  }
  [DataContract] public enum
  AudioOnType
  {
    #region Members

    [EnumMember]
Force,
    [EnumMember]
AveForce 

    #endregion Members
  }
  #endregion

}
