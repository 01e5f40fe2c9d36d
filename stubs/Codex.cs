static class CodexStub
{
    public static int Run(string[] args) => throw new NotImplementedException("SKELETON");
}
