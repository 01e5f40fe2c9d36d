static class HubStub
{
    public static Task<int> Run(string[] args) => throw new NotImplementedException("SKELETON");
}
