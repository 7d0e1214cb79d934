using System.Runtime.CompilerServices;

// The tests (tests/Device) drive the daemon's classes in their own process.
[assembly: InternalsVisibleTo("Tests")]
