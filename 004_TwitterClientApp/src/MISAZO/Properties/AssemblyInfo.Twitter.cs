using System.Runtime.CompilerServices;

// 004のクライアント(new TwitterUser()、WebTwitter._Cultureなど)とテスト(OAuthの署名)
[assembly: InternalsVisibleTo("Plugin_Twitter")]
[assembly: InternalsVisibleTo("Tests")]
