/*
 * Install targets: computer, unit, both, or device alone.
 */
namespace Dorleren.Cartography.MapUpdate.Client.Onetime
{
    public enum InstallLocations
    {
        ComputerOnly = 0,
        ComputerAndUnit = 1,
        UnitOnly = 2,
        Device = 3,
        Computer = 4,
    }
}
