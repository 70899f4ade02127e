/*
 * Values of InstrumentStateTO; the tests expect Arm to raise the arm and Measuring to lower it.
 */
namespace Pegasus.Common.Contracts.BaseDefinitions
{
    public enum InstrumentState
    {
        Arm,
        Measuring
    }
}
