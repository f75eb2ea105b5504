// Stand-in for FishNet's GameKit utilities (GameKit.Dependencies.Utilities): the code imports the namespace and names nothing in it.
namespace GameKit.Dependencies.Utilities
{
    public static class CollectionCaches<T> { }
}
