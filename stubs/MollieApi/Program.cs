// Stand-in for Mollie's payment API server, used because the real one can't be reached here.
MollieApiServer.Build(args).Run();
