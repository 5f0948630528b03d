// Namespaces of this project whose types its files use without a using line of their own.
global using VellaTor;
global using VellaTor.Server;
global using VellaTor.Server.Concurrency;
global using VellaTor.Server.Contracts;
global using VellaTor.Server.Data;
global using VellaTor.Server.Features;
global using VellaTor.Server.Models;
global using VellaTor.Server.Services;
global using VellaTor.Server.Storage;
global using RelayServer.Data;
global using VellaTor.Core.Contact;
global using VellaTor.Core.Quota;
// The relay reads the client traffic marker under this name.
global using AppTrafficMarker = VellaTor.Core.TrafficMarker;
