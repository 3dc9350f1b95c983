/*
 * Declares the Rule enum with three members: Location, Single, Cluster.
 */
namespace BrasaVo.Cartographer
{
    internal enum Rule
    {
        Location,
        Single,
        Cluster
    }
}
