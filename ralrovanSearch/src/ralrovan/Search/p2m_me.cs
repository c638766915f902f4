/*
 * Logs into the p2m.me forum, runs a search and walks every result page, opening each listed
 * thread and reporting the codes found in its text. Search does the whole flow in a fixed order:
 * read a security token, log in, read a fresh token, post the query, follow the results redirect,
 * then page through the results. Progress goes through SearchProgressEvent and each code through
 * SearchFoundEvent, together with its thread URL and a title trail. Failed logins and empty
 * searches throw exceptions.
 */
using System;
using System.Text.RegularExpressions;
using ralrovan;

namespace ralrovan.Search
{
	public class p2m_me : SearchEngine
	{
		#region ---------------- Event Handler -------------------------------
		/// <summary>
		/// This event can be connected to a method to keep track of search progress
		/// </summary>
		private SearchProgressHandler SearchProgressHandlerEvent;
		public event SearchProgressHandler SearchProgressEvent
		{
			add { SearchProgressHandlerEvent += value; }
			remove { SearchProgressHandlerEvent -= value; }
		}
		/// <summary>
		/// Raises the event only when at least one handler is attached. Handlers run synchronously
		/// on the caller's thread.
		/// </summary>
		public void OnSearchProgress(SearchProgressEventArgs e)
		{
			if (SearchProgressHandlerEvent != null)
				SearchProgressHandlerEvent(this, e);
		}

		/// <summary>
		/// This event can be connected to a method to keep track of found text for every match found
		/// </summary>
		private SearchFoundHandler SearchFoundHandlerEvent;
		public event SearchFoundHandler SearchFoundEvent
		{
			add { SearchFoundHandlerEvent += value; }
			remove { SearchFoundHandlerEvent -= value; }
		}
		public void OnSearchFound(SearchFoundEventArgs e)
		{
			if (SearchFoundHandlerEvent != null)
				SearchFoundHandlerEvent(this, e);
		}

		private string m_name;
		public string Name
		{
			get { return m_name; }
		}
		#endregion

		#region -------------- Constructor -----------------------------------
		public p2m_me()
		{			
			m_name = "p2m.me";
		}
		#endregion	
		
		
		/// <summary>
		/// An empty post string makes fixGet send a GET instead of a POST.
		/// </summary>
		private string fixGet(string adres) {
			return fixGet(adres, ""); }
		
		private string fixGet(string adres,string post) {
			ralrovan.HttpClient h = new HttpClient();
			string zwrot = "";
			h.AllowRedir=false;
			if (post == "") zwrot = h.GETResponse(adres);
			else zwrot = h.POSTResponse(adres, post);
			foreach(System.Net.Cookie nc in h.myResponse.Cookies) h.cookies.Add(new Uri("http://p2m.me"), new System.Net.Cookie(nc.Name, nc.Value));
			int i = 0;
			// The 20-hop cap ends redirect loops. If the cap is reached, the body of the last 302
			// response is returned.
			while ((h.myResponse.StatusCode == System.Net.HttpStatusCode.Found)&&(i < 20))
			{
				i++;
				string ad = h.myResponse.GetResponseHeader("Location");
				zwrot = h.GETResponse(ad);
				foreach (System.Net.Cookie nc in h.myResponse.Cookies) h.cookies.Add(new Uri("http://p2m.me"), new System.Net.Cookie(nc.Name, nc.Value));
			}
			h.AllowRedir=true;
			return zwrot;
		}
		

		#region -------------- Public method ---------------------------------
		/// <summary>
		/// Search p2m.me forums for result with given query
		/// </summary>
		/// <param name="query">Search query</param>
		/// <param name="login">User login</param>
		/// <param name="pass">User password</param>
		public void Search(string query, string login, string pass)
		{
			// One client is used for every request, so the cookies from the login reach the search
			// and thread requests.
			ralrovan.HttpClient h = new HttpClient();
			string home = h.GETResponse("https://p2m.me/");
            // Sends the token scraped from the home page and the URL-encoded login. The plain
            // password field is left empty; the password goes only as an MD5 of pass and an MD5 of
            // its StrToEnt form.
            string strona = h.POSTResponse("https://p2m.me/login.php?do=login", "vb_login_username=" + ralrovan.Tools.UrlEncode(login) + "&vb_login_password=&vb_login_password_hint=Has%B3o&s=&securitytoken=" + ralrovan.Tools.FindBetween(home, "securitytoken\"", "\"", "\"") + "&do=login&vb_login_md5password=" + ralrovan.Tools.MD5(pass) + "&vb_login_md5password_utf=" + ralrovan.Tools.MD5(ralrovan.Tools.StrToEnt(pass)));
			OnSearchProgress(new SearchProgressEventArgs(10));
			// The markers are checked in order and the first match decides. A response without the
			// success marker throws a generic login error.
			if (strona.Contains("invalid username")) throw new Exception(Lang.GetValue("Search", "BadUsernameOrPassword"));
			if (Regex.IsMatch(strona,"Z.a nazwa u.ytkownika lub has.o. Przekroczy.e. dopuszczaln. ilo.. z.ych logowa.! Prosimy odczeka. 15 min przed nast.pn. pr.b. Nie zapominaj o tym .e pole has.a rozpoznaje wielko.. liter")) throw new Exception(Lang.GetValue("Search", "MaxLoginTriesExceed"));
			if (strona.Contains("taj moje logowanie")) throw new Exception(Lang.GetValue("Search", "MaxLoginTriesExceed"));
			if (!strona.Contains("kujemy za zalogowanie si")) throw new Exception("Błąd logowania");
			
			// Reloads the home page so the search post carries the token issued to the logged-in
			// session.
			home = h.GETResponse("https://p2m.me/");
			strona = h.POSTResponse("https://p2m.me/search.php?do=process","securitytoken=" + ralrovan.Tools.FindBetween(home, "securitytoken\"", "\"", "\"") + "&do=process&query=" + ralrovan.Tools.UrlEncode(query) + "&submit.x=0&submit.y=0");
			
			OnSearchProgress(new SearchProgressEventArgs(20));
			if (strona.Contains("nie znaleziono")) throw new Exception(Lang.GetValue("Search", "NothingFound"));
            if (Regex.IsMatch(strona, "Podane s.owa s. zbyt powszechne lub zbyt kr.tkie lub zbyt d.ugie i zosta.y wy..czone z wyszukiwania")) throw new Exception("Podane słowa są zbyt powszechne lub zbyt krótkie lub zbyt długie i zostały wyłączone z wyszukiwania");
			
			// The search response redirects by script. Its window.location target is the base URL
			// for every result page.
			string resultsLink = Tools.FindBetween(strona, "window.location = \"", "\"");
			
			strona = h.GETResponse(resultsLink);
			foreach(System.Net.Cookie nc in h.myResponse.Cookies) h.cookies.Add(new System.Net.Cookie(nc.Name, nc.Value,"/","p2m.me"));
			string link;
			int strony,wpisy;
			OnSearchProgress(new SearchProgressEventArgs(30));
			
			MatchCollection matches = Regex.Matches(strona, "-(\\d+)\\.html\\?highlight=", RegexOptions.IgnoreCase);
			// The page count is the second number: "Strona 1 z 4" gives 4. If nothing matches,
			// indexing throws, the catch sets 1, and only the first page is read.
			MatchCollection pageMatches = Regex.Matches(strona, "Strona (\\d+) z (\\d+)", RegexOptions.IgnoreCase);
			try {
				strony = Convert.ToInt32(pageMatches[0].Groups[2].Value);
			} catch {
				strony = 1;
			}
			
			MatchCollection countMatches = Regex.Matches(strona, "wyniki (\\d+) do (\\d+) z (\\d+)", RegexOptions.IgnoreCase);
			int wsk = 0;
			
			try {
				// Takes the total hit count from the third group. If it is absent, wpisy is 0 and
				// progress stays at 30.
				wpisy = Convert.ToInt32(countMatches[0].Groups[3].Value);
			} catch {
				wpisy = 0;
			}
			
			link="";
			for (ushort i=1;i<=strony;i++) {
				// Page 1 is already loaded from resultsLink, so only later pages are fetched.
				if (i>1) strona = h.GETResponse(resultsLink+"&pp=&page="+i);
				// The result list is the text between blockbody and blockfootpad. The piece before
				// the first "<li class=" is skipped because j starts at 1.
				string wyd = Tools.FindBetween(strona, "blockbody", "blockfootpad");
				string[] pos = wyd.Split(new string[] { "<li class=" }, StringSplitOptions.RemoveEmptyEntries);
				ralrovan.Logger.Add(pos.Length+"");
				for (int j=1;j<pos.Length;j++) {
					ralrovan.Logger.Add("1");
					// Example: wsk 5 of wpisy 20 gives 5*100/20+30 = 55. wsk counts only the
					// threads scanned below.
					int percent = wpisy > 0 ? (int)(wsk * 100f / wpisy + 30f) : 30;
					OnSearchProgress(new SearchProgressEventArgs(percent));
					link = Tools.FindBetween(pos[j], "showthread.php", "\"").Replace("&amp;", "&");
					strona = h.GETResponse("https://p2m.me/showthread.php" + link);
					// Only thread pages containing "prefix understate" are scanned, and only those
					// advance wsk.
					if (strona.Contains("prefix understate")) {
						ralrovan.Logger.Add("2");
						// Tags are stripped before the entities are unescaped. Unescaping first
						// would turn codes written as &lt;&lt;...&gt;&gt; into tags and delete
						// them. The trail is read from the page as served, while its tags are there.
						string zrodlo = strona;
						strona = Regex.Replace(strona, "<(.|\\n)*?>", string.Empty);
						strona = strona.Replace("&lt;", "<");
						strona = strona.Replace("&gt;", ">");
						strona = strona.Replace("\t", "");
						strona = strona.Replace("\r", "");
						strona = strona.Replace("\n", "");
						
						matches = Regex.Matches(strona, "(<<.*?>>)|(Ralrovan://\\|.*?\\|/)", RegexOptions.IgnoreCase);

						ralrovan.Logger.Add("3");
						for (ushort jj = 0; jj < matches.Count; jj++)
						{
							ralrovan.Logger.Add("4");
							string pm = matches[jj].Groups[0].Value;
							// The trail comes from the raw page. It splits on "<link", takes the
							// title of each later piece, strips tags and whitespace, drops one
							// leading space and joins the titles with " > ". It is rebuilt for
							// each match and gives the same result every time.
							string[] breadcrumbs = zrodlo.Split(new string[] { "<link" }, StringSplitOptions.RemoveEmptyEntries);
							string sciezka = "";
							for (int s = 1; s < breadcrumbs.Length; s++) {
								ralrovan.Logger.Add("5");
								breadcrumbs[s] = Tools.FindBetween(breadcrumbs[s], "<title>", "</title>");
								breadcrumbs[s] = Regex.Replace(breadcrumbs[s], "<(.|\\n)*?>", string.Empty);
								breadcrumbs[s] = breadcrumbs[s].Replace("\r", "");
								breadcrumbs[s] = breadcrumbs[s].Replace("\n", "");
								breadcrumbs[s] = breadcrumbs[s].Replace("\t", "");
								if (breadcrumbs[s].StartsWith(" ")) breadcrumbs[s] = breadcrumbs[s].Substring(1);
								if (s > 1) sciezka += " > ";
								sciezka += breadcrumbs[s];
							}
							// link holds the part after showthread.php, with &amp; already turned
							// into &.
							OnSearchFound(new SearchFoundEventArgs(pm, "https://p2m.me/showthread.php" + link, sciezka));
						}
						wsk++;
					}
				}
			}
			
			// Clean is called once, after all pages are read.
			h.Clean();
		}
		#endregion
	}
}
