/*
 * Enumerations for pool data: the value kind decides which setter of a value applies, and the
 * others name render hints, pool types and part types.
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
    public enum SOLNOTECPoolValueKind
    {
        Number,
        Text,
        OnOff
    }

    public enum SOLNOTECPoolPartRenderHint
    {
        SetpointTarget,
        SetpointActual,
        Status,
        Slider,
        OnOff
    }

    public enum SOLNOTECPoolType
    {
        Spa
    }

    public enum SOLNOTECPoolPartPartType
    {
        Heater,
        FilterPump,
        OtherPump,
        PoolLights,
        Relay
    }
}
