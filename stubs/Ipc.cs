static class IpcStub
{
    public static Task<int> Run(string[] args) => throw new NotImplementedException("SKELETON");
}
