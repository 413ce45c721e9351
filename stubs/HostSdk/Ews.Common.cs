// Stand-in for the host's SDK (Ews.Common): the EWS enums the project uses.
namespace Ews.Common
{
    public enum EwsContainerTypeEnum { Folder }

    public enum EwsValueTypeEnum { Boolean, Double, String }

    public enum EwsValueWriteableEnum { ReadOnly, Writeable }

    public enum EwsValueForceableEnum { NotForceable, Forceable }

    public enum EwsValueStateEnum { Good, Uncertain, Offline }

    public enum EwsAlarmStateEnum { Ready, Active, Acknowledged, Disabled }

    public enum EwsSubscriptionStatusEnum { Connected, Disconnected }

    public enum AlarmTransitionModel { Generic }
}
