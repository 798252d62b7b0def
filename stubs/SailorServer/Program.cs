// Stand-in for the Sailor server, which is not part of this repository. It keeps chats in memory,
// serves the REST routes and the SignalR hub that the embedded chat calls, and answers each message
// with a scripted turn computed from the message's text. There is no assistant behind it.
SailorServer.SailorServerApp.Build(args).Run();
