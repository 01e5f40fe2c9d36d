// Stand-ins for the hosts this machine lacks (see README): `codex` lays out and moves on a CODEX_HOME,
// `bridge` plays the experimental desktop bridge, `ipc` the Codex desktop IPC, `hub` the hub server.
return args.FirstOrDefault() switch
{
    "codex" => CodexStub.Run(args[1..]),
    "bridge" => await BridgeStub.Run(args[1..]),
    "ipc" => await IpcStub.Run(args[1..]),
    "hub" => await HubStub.Run(args[1..]),
    _ => Usage()
};

static int Usage()
{
    Console.Error.WriteLine("usage: Reminder.Stubs codex|bridge|ipc|hub ...");
    return 2;
}
