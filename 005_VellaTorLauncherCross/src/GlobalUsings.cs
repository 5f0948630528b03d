// Namespaces of VellaTor.Core whose types the launcher's files name without a using line of their own.
global using VellaTor.Core.Folders;
