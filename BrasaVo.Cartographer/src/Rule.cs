/*
 * Holds three named values, Location, Single and Cluster, numbered 0, 1 and 2 by default.
 */
namespace BrasaVo.Cartographer
{
    enum Rule { Location, Single, Cluster }
}
