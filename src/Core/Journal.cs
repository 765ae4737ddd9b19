namespace Cinder.Core;

public static class Journal
{
    public static (int made, int wanted) Cycle(string workFolder, string root, JobControl control) => throw new NotImplementedException();
}
