// 替身：云手机服务，见 CloudServer.cs
await ZalveLix.Stubs.CloudServer.CloudServer.Build(args).RunAsync();
