/*
 * Classifies a state as Normal or Exception, and Normal is the enum default.
 */
namespace Model.StateLog
{
    public enum EnStateType
    {
        Normal,
        Exception,
    }
}
