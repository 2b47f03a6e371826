/*
 * Handles application-wide ASP.NET events for the site. An unhandled error writes an HTML error
 * page with a feedback iframe, then clears the error. Each session start and end updates a shared
 * count of active sessions, and session start also updates the highest count seen, both kept in
 * the Application store. Each request is redirected to HTTPS when the isSecure app setting is
 * "true". Two helpers cut URL pieces from the request URL and its query string, logging and
 * absorbing any exception.
 */
using System;
using System.Web;
using System.Configuration;

namespace ASP 
{
	public class global_asax : System.Web.HttpApplication 
	{
		void Application_Start(Object sender, EventArgs e) 
		{
			// Code that runs on application startup
		}
		
		void Application_End(Object sender, EventArgs e) 
		{
			//  Code that runs on application shutdown
		}

        void Application_Error(Object sender, EventArgs e)
        {
            HttpContext context = HttpContext.Current;

            // Get the current exception
            Exception exc = context.Server.GetLastError();
            Exception innerExc = exc.InnerException;


            // Show Custom Error Template
            string BASE_URL = getBaseUrl(Request.Url.ToString(), Request.Url.Query);
            // Left empty when there is no inner exception, so the Additional Info line is only
            // added for a nonblank inner message.
            string strInnerError = innerExc == null ? "" : HttpUtility.HtmlEncode(innerExc.Message);
            string strErrorHTML = "<br>&nbsp;&nbsp;&nbsp;<IMG src='" + HttpUtility.HtmlEncode(BASE_URL) + "/Images/Logo.gif'></img><br><br>" +
                                    "<span class='defaultFont'><font size='2'>&nbsp;&nbsp;&nbsp;<b>Oops!!! Error Occured.</b>" +
                                    "<br><br>&nbsp;&nbsp;&nbsp;URL: " + HttpUtility.HtmlEncode(context.Request.Url.ToString()) +
                                    "<br><br>&nbsp;&nbsp;&nbsp;Source: " + exc.Source +
                                    "<br><br>&nbsp;&nbsp;&nbsp;Message: " + HttpUtility.HtmlEncode(exc.Message) +
                                    (strInnerError.Trim().Length == 0 ? "" : "<br><br>&nbsp;&nbsp;&nbsp;Additional Info: " + strInnerError) +
                                    "<br><br>&nbsp;&nbsp;&nbsp;Tell us about this error using the feedback form below." +
                                    "<br><iframe src='feedback.aspx?noImage=1' noborder frameborder='0' border='0' width='100%' height='100%'></font></span>";

            context.Response.Write(strErrorHTML);

            // To let the page finish running we clear the error
            context.Server.ClearError();
        }

        private string getBaseUrl(string requestUrl, string query)
        {
            System.Collections.Specialized.NameValueCollection queryParts = null;
            string strBaseUrl = requestUrl;

            try
            {
                queryParts = HttpUtility.ParseQueryString(query);

                if (queryParts.Count == 0)
                {
                    strBaseUrl = strBaseUrl.Substring(0, strBaseUrl.LastIndexOf("/"));
                    return strBaseUrl;
                }

                strBaseUrl = requestUrl.Substring(0, requestUrl.IndexOf("?"));
                strBaseUrl = strBaseUrl.Substring(0, strBaseUrl.LastIndexOf("/"));
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog("getBaseUrl: Error: " + ex.Message);
            }
            finally
            {
                queryParts = null;
            }

            return strBaseUrl;
        }

		void Session_Start(Object sender, EventArgs e) 
		{
			// Code that runs when a new session is started

			// Taking active sessions in Application object
			Application.Lock();
			// The lock covers the read and the write, so concurrent session starts and ends don't
			// lose counts. For example, with activeSessions at 4 and maxSessions at 3, the count
			// becomes 5, and since 5 > 3, maxSessions becomes 5.
			if (Application["activeSessions"] == null)
				Application["activeSessions"] = 1;
			else
				Application["activeSessions"] = Convert.ToInt32(Application["activeSessions"]) + 1;

			// Taking max sessions in Application object
			if (Application["maxSessions"] == null)
				Application["maxSessions"] = 1;

			if (Convert.ToInt32(Application["activeSessions"]) > Convert.ToInt32(Application["maxSessions"]))
				Application["maxSessions"] = Convert.ToInt32(Application["activeSessions"]);
			Application.UnLock();

            // initialize Session variables
            Session["Theme"] = "LightBlueTheme";
            Session["user_name"] = "";
            Session["strSql"] = "";
		}

		void Session_End(Object sender, EventArgs e) 
		{
			// Code that runs when a session ends. 
			// Note: The Session_End event is raised only when the sessionstate mode
			// is set to InProc in the Web.config file. If session mode is set to StateServer 
			// or SQLServer, the event is not raised.

			Application.Lock();
			// The count is only decremented if it already exists, under the same lock used in
			// Session_Start.
			if (Application["activeSessions"] != null)
				Application["activeSessions"] = Convert.ToInt32(Application["activeSessions"]) - 1;
			Application.UnLock();

			// Logging Session end in ErrorLog.txt
			if (HttpContext.Current != null)
			{
				// Only writes the log entry when a current HTTP context is available.
				LogWriter.WriteLog("Session End : " + System.DateTime.Now.ToString());
			}
		}

        /// <summary>
        /// Only requests that are not from loopback and not already HTTPS are redirected. The
        /// setting is compared in lower case, so "True" also turns this on.
        /// </summary>
        protected void Application_BeginRequest(Object sender, EventArgs e) 
        {
            #region Allowing HTTPS requests only

            // Taking mode info from web.config (for HTTPS)
            if (ConfigurationManager.AppSettings["isSecure"].ToLower() == "true")
            {
                Uri url = HttpContext.Current.Request.Url;
                if (!url.IsLoopback && !url.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.CurrentCultureIgnoreCase))
                {
                    UriBuilder builder = new UriBuilder(url);
                    builder.Scheme = Uri.UriSchemeHttps;
                    builder.Port = -1;
                    HttpContext.Current.Response.Redirect(builder.Uri.ToString());
                }
            }
            #endregion
        }

        /// <summary>
        /// Rebuilds the URL with each query value HTML-encoded and keys left as they are, joined by
        /// "&amp;" with the trailing "&amp;" removed. For example, "p.aspx?a=%3Cb%3E" is decoded by
        /// ParseQueryString and then encoded as "p.aspx?a=&amp;lt;b&amp;gt;". Returns an empty
        /// string when there are no parameters or when an exception is logged.
        /// </summary>
        private string encodeURLParameters(string requestUrl, string query)
        {
            System.Collections.Specialized.NameValueCollection queryParts = null;
            string strEncodedUrl = "";

            try
            {
                queryParts = HttpUtility.ParseQueryString(query);

                if (queryParts.Count == 0)
                {
                    return strEncodedUrl;
                }

                string strBaseUrl = requestUrl.Substring(0, requestUrl.IndexOf("?"));

                string strQueryParts = "";
                foreach (string part in queryParts.Keys)
                {
                    // The indexer joins repeated keys with commas, so "a=1&a=2" comes out as
                    // "a=1,2".
                    strQueryParts += part + "=" + HttpUtility.HtmlEncode(queryParts[part]) + "&";
                }

                if (strQueryParts.EndsWith("&"))
                {
                    strQueryParts = strQueryParts.Substring(0, strQueryParts.Length - 1);
                }

                strEncodedUrl = strBaseUrl + "?" + strQueryParts;
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog("encodeURLParameters: Error: " + ex.Message);
            }
            finally
            {
                queryParts = null;
            }

            return strEncodedUrl;
        }

    }
}
