// WPF projects drop System.IO from the implicit usings; the program's files use it throughout.
global using System.IO;
