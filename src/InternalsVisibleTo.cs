// The tests call the repositories' internal members as the code's own callers do.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ESTests")]
