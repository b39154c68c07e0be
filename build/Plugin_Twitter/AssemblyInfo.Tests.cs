// The tests reach TwitterClient's internals (the settings key) the way the GUI in this assembly does.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
