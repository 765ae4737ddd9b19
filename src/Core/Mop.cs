namespace Cinder.Core;

public static class Mop
{
    public static HashSet<long>? Cover(string root, string workFolder, List<(long Offset, long Length, string)> runs, uint clusterSize, int step) => throw new NotImplementedException();
}
