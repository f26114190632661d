// Stand-in for the cloud-phone service: see CloudServer.cs.
await ZalveLix.Stubs.CloudServer.CloudServer.Build(args).RunAsync();
