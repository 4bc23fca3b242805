// Stands in for the MDM server: see MdmServerApp.
MdmServer.MdmServerApp.Build(args).Run();
