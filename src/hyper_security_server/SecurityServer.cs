/*
 * Serves endpoints under the application's securityserver/ path that issue time-stamped session
 * codes and verify them. ProcessRequest compares the request path, ignoring case, against each
 * known route. Code routes build a SecurityCode through makeSecurityCode or makeSecurityCheck, and
 * the route picks the XML or JSON writer for that struct. A check recomputes the same SecurityUtil
 * hash the issue step produced from the session value. Two appSettings drive behaviour: one gates
 * issuing codes and one sets the expiry in minutes.
 */
using System;
using System.Web;

namespace hyper
{
  public class SecurityServer : IHttpHandler
  {
    public void ProcessRequest(HttpContext context)
    {
      var r = context.Request;

      // Both paths pass through urlCombine with "/" so each starts with one slash; e.g.
      // ApplicationPath "/app" gives appBase "/app", and the status route becomes
      // "/app/securityserver/".
      var route = urlCombine("/", r.Url.GetComponents(UriComponents.Path, UriFormat.UriEscaped));
      var appBase = urlCombine("/", r.ApplicationPath);

      // Each route must match the whole path, so a missing trailing slash or an extra segment
      // falls through to the 404 branch.
      if (routeMatch(route, urlCombine(appBase, "securityserver/SecurityCode.aspx")))
      {
        var sc = makeSecurityCode();
        writeSecurityCodeXml(context.Response, sc);
      }
      else if (routeMatch(route, urlCombine(appBase, "securityserver/security_code")))
      {
        var sc = makeSecurityCode();
        writeSecurityCodeJSon(context.Response, sc);
      }
      else if (routeMatch(route, urlCombine(appBase, "securityserver/SecurityCheck.aspx")) || routeMatch(route, urlCombine(appBase, "securityserver/security_check")))
      {
        // A combined token such as "637000|1a2b3c4d" is used when it splits into exactly two
        // pieces; an absent token splits into one empty piece and falls back to the separate
        // session and hash parameters.
        var combinedToken = getRequestString("security_token", r);

        string session, hash;
        var parts = combinedToken.Split('|');
        if (parts.Length == 2)
        {
          session = parts[0];
          hash = parts[1];
        }
        else
        {
          session = getRequestString("session", r);
          hash = getRequestString("hash", r);
        }

        // Missing parameters arrive as empty strings, and makeSecurityCheck treats an empty
        // version as 1.0.
        var sc = makeSecurityCheck(getRequestString("version", r), session, hash, getRequestString("nr", r));
        // Both check routes share the logic above; only the .aspx route answers in XML.
        if (routeMatch(route, urlCombine(appBase, "securityserver/SecurityCheck.aspx")))
        {
          writeSecurityCodeXml(context.Response, sc);
        }
        else
        {
          writeSecurityCodeJSon(context.Response, sc);
        }
      }
      else if (routeMatch(route, urlCombine(appBase, "securityserver/")))
      {
        writeStatus(context.Response);
      }
      else if (routeMatch(route, urlCombine(appBase, "securityserver/readme.txt")))
      {
        writeReadme(context.Response);
      }
      else
      {
        writeError(context.Response, "Unknown endpoint, please open 'securityserver/' to see the valid endpoints", 404);
      }
    }

    /// <summary>
    /// Carries one response for either endpoint; type selects whether value is written as cookie or
    /// result, and null fields become "0" or empty in XML but are left out in JSON.
    /// </summary>
    public struct SecurityCode
    {
      public enum Type { 
        Session, 
        Result
      };

      public Type type;
      public string value;
      public string hash;
      public string comment;

      public SecurityCode(Type type, string value, string hash, string comment)
      {
        this.type = type;
        this.value = value;
        this.hash = hash;
        this.comment = comment;
      }
    }

    SecurityCode makeSecurityCode()
    {
      // A missing setting, or any value other than 0, 1, true or false, gives null, so a code with
      // no value and only a comment is returned.
      var active = toBoolean(System.Configuration.ConfigurationManager.AppSettings["securityserver_issue_demo_code"]);

      if (!active.HasValue)
      {
        return new SecurityCode(SecurityCode.Type.Session, null, null, "Missing or illegal value for web.config configuration option \"securityserver_issue_demo_code\"");
      }

      if (!active.Value)
      {
        return new SecurityCode(SecurityCode.Type.Session, null, null, "The web.config configuration option \"securityserver_issue_demo_code\" does not allow security codes");
      }

      // The session value is the current UTC tick count, which makeSecurityCheck parses back to
      // measure its age.
      var session = DateTime.UtcNow.Ticks.ToString();
      var version = "1.0";

      return new SecurityCode(SecurityCode.Type.Session, session, SecurityUtil.GetDebriefingProtocolHash("Verify Session request", session, version), null);
    }

    SecurityCode makeSecurityCheck(string version, string session, string hash, string nr)
    {
      // Starts as a failed result; only a matching, unexpired version 1.0 session changes value to
      // OK, and the other paths set only comment.
      var sc = new SecurityCode(SecurityCode.Type.Result, "Failed", null, null);

      if (version == "")
      {
        version = "1.0";
      }

      var correctHash = SecurityUtil.GetDebriefingProtocolHash("Verify Session request", session, version);

      // The submitted hash is compared ignoring case with the hash recomputed from session and
      // version, so upper- or lower-case hex digits both match.
      if (string.Compare(hash, correctHash, StringComparison.InvariantCultureIgnoreCase) == 0)
      {
        if (version == "1.0")
        {
          // A session that hashes correctly but is not a number is reported as a bad format rather
          // than a timeout.
          var sessionTicks = toLong(session);
          if (!sessionTicks.HasValue)
          {
            sc.comment = "Bad session format";
          }
          else
          {
            var now = DateTime.UtcNow.Ticks;

            // Falls back to 120 minutes when the setting is missing or unparseable. Example: a
            // session issued 30 minutes ago gives timeSpent 30, below 120, so the result is OK; at
            // 120 minutes or more it is Timeout.
            var securityExpireMinutes = toInt(System.Configuration.ConfigurationManager.AppSettings["securityserver_expire_minutes"]) ?? 120;
            var timeSpent = new TimeSpan(now - sessionTicks.Value).TotalMinutes;
            if (timeSpent < securityExpireMinutes)
            {
              sc.value = "OK";
            }
            else
            {
              sc.comment = "Timeout";
            }
          }
        }
        else
        {
          sc.comment = "Wrong version";
        }
      }
      else if (hash == "0")
      {
        sc.comment = "Illegal hash code";
      }
      else
      {
        sc.comment = "Bad hash code";
      }

      // Computed on every path, including failures: it covers session, the final OK or Failed
      // value and the client's nr, so the client can check the answer with the same hash rule.
      sc.hash = SecurityUtil.GetDebriefingProtocolHash("Verify Session response", session, sc.value, nr);

      return sc;
    }

    /// <summary>
    /// Returns null rather than false for a null or unrecognised string, so callers can tell a
    /// missing setting apart from a disabled one.
    /// </summary>
    bool? toBoolean(string b)
    {
      if (b == "0")
      {
        return false;
      }
      else if (b == "1")
      {
        return true;
      }
      else if (string.Compare(b, "true", StringComparison.InvariantCultureIgnoreCase) == 0)
      {
        return true;
      }
      else if (string.Compare(b, "false", StringComparison.InvariantCultureIgnoreCase) == 0)
      {
        return false;
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Returns null instead of throwing on empty, non-numeric or out-of-range input, so callers can
    /// apply a ?? default.
    /// </summary>
    int? toInt(string i)
    {
      if (string.IsNullOrEmpty(i))
      {
        return null;
      }
      try
      {
        return int.Parse(i);
      }
      catch (FormatException)
      {
        return null;
      }
      catch (OverflowException)
      {
        return null;
      }
    }

    /// <summary>
    /// Same contract as toInt, but for 64-bit values; used to read session tick counts back.
    /// </summary>
    long? toLong(string i)
    {
      if (string.IsNullOrEmpty(i))
      {
        return null;
      }
      try
      {
        return long.Parse(i);
      }
      catch (FormatException)
      {
        return null;
      }
      catch (OverflowException)
      {
        return null;
      }
    }

    /// <summary>
    /// Joins two pieces with one slash at the seam, e.g. ("/app/", "/x") and ("/app", "x") both
    /// give "/app/x"; a null or empty side returns the other unchanged.
    /// </summary>
    string urlCombine(string s1, string s2)
    {
      if (string.IsNullOrEmpty(s1))
      {
        return s2;
      }
      if (string.IsNullOrEmpty(s2))
      {
        return s1;
      }
      var s1Slash = s1[s1.Length - 1] == '/';
      var s2Slash = s2[0] == '/';
      if (s1Slash && s2Slash)
      {
        return s1.Substring(0, s1.Length - 1) + s2;
      }
      else if (s1Slash || s2Slash)
      {
        return s1 + s2;
      }
      else
      {
        return s1 + '/' + s2;
      }
    }

    bool routeMatch(string requestRoute, string route)
    {
      return string.Compare(requestRoute, route, StringComparison.InvariantCultureIgnoreCase) == 0;
    }

    string getRequestString(string tag, HttpRequest request)
    {
      // The query string wins over form data when both carry the tag; a missing tag becomes "" so
      // callers never see null.
      string s = request.QueryString[tag] ?? request.Form[tag];
      if (s == null)
      {
        s = "";
      }
      return s;
    }

    string escapeXml(string text)
    {
      return System.Security.SecurityElement.Escape(text);
    }

    string escapeHtml(string text)
    {
      return System.Web.HttpUtility.HtmlEncode(text);
    }

    /// <summary>
    /// Backslash-escapes quotes, backslashes and the listed control characters; any other character
    /// is copied as it is.
    /// </summary>
    string escapeJSonString(string text)
    {
      var sb = new System.Text.StringBuilder();
      for (int i = 0; i != text.Length; ++i)
      {
        var c = text[i];
        switch (c)
        {
          case '"':
            sb.Append("\\\"");
            break;
          case '\t':
            sb.Append("\\t");
            break;
          case '\b':
            sb.Append("\\b");
            break;
          case '\f':
            sb.Append("\\f");
            break;
          case '\v':
            sb.Append("\\v");
            break;
          case '\n':
            sb.Append("\\n");
            break;
          case '\r':
            sb.Append("\\r");
            break;
          case '\\':
            sb.Append("\\\\");
            break;
          default:
            sb.Append(c);
            break;
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Writes the hash and comment elements on every call, using "0" for a null hash and an empty
    /// string for a null comment.
    /// </summary>
    void writeSecurityCodeXml(HttpResponse r, SecurityCode sc)
    {
      r.ContentType = "text/xml";

      r.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");

      r.Write("<session>\n");

      switch (sc.type)
      {
        case SecurityCode.Type.Session:
          r.Write("  <cookie>"); r.Write(escapeXml(sc.value ?? "0")); r.Write("</cookie>\n");
          break;
        case SecurityCode.Type.Result:
          r.Write("  <result>"); r.Write(escapeXml(sc.value ?? "0")); r.Write("</result>\n");
          break;
      }

      r.Write("  <hash>"); r.Write(escapeXml(sc.hash ?? "0")); r.Write("</hash>\n");
      r.Write("  <comment>"); r.Write(escapeXml(sc.comment ?? "")); r.Write("</comment>\n");
      r.Write("</session>\n");
    }

    /// <summary>
    /// Null values are skipped entirely; the shared addComma flag puts a comma only before members
    /// after the first one written, so a disabled issue response yields just the comment member.
    /// </summary>
    void writeJsonTag(HttpResponse r, string tag, string value, ref bool addComma)
    {
      if (value != null)
      {
        if (addComma)
        {
          r.Write(',');
        }

        r.Write("\n  \"");
        r.Write(tag);
        r.Write("\": \"");
        r.Write(escapeJSonString(value));
        r.Write('"');
        addComma = true;
      }
    }

    void writeSecurityCodeJSon(HttpResponse r, SecurityCode sc)
    {
      r.ContentType = "application/json";

      r.Write('{');

      bool addComma = false;
      switch (sc.type)
      {
        case SecurityCode.Type.Session:
          writeJsonTag(r, "cookie", sc.value, ref addComma);
          break;
        case SecurityCode.Type.Result:
          writeJsonTag(r, "result", sc.value, ref addComma);
          break;
      }

      writeJsonTag(r, "hash", sc.hash, ref addComma);
      writeJsonTag(r, "comment", sc.comment, ref addComma);

      r.Write("\n}\n");
    }

    /// <summary>
    /// The links are relative, so they reach the sibling endpoints when the page is opened at
    /// securityserver/ with its trailing slash.
    /// </summary>
    void writeStatus(HttpResponse r)
    {
      r.ContentType = "text/html";

      r.Write("<!DOCTYPE html>\r\n");
      r.Write("<html lang=\"en\" xmlns=\"http://www.w3.org/1999/xhtml\">\r\n");
      r.Write("<head>\r\n");
      r.Write("  <meta charset=\"utf-8\" />\r\n");
      r.Write("  <title>Hyper SecurityServer Status</title>\r\n");
      r.Write("</head>\r\n");
      r.Write("<body>\r\n");
      r.Write("  <h1>Hyper SecurityServer</h1>\r\n");
      r.Write("    <p>Please start reading this: <a href=\"readme.txt\">readme.txt</a></p>\r\n");
      r.Write("    <p>The endpoints can he tried here:<ul>\r\n");
      r.Write("      <li><a href=\"SecurityCode.aspx\">SecurityCode.aspx</a> (Should not return a code on production servers)</li>\r\n");
      r.Write("      <li><a href=\"SecurityCheck.aspx\">SecurityCheck.aspx</a></li>\r\n");
      r.Write("      <li><a href=\"security_code\">security_code</a> (Should not return a code on production servers)</li>\r\n");
      r.Write("      <li><a href=\"security_check\">security_check</a></li>\r\n");
      r.Write("    </p></ul>\r\n");
      r.Write("</body>\r\n");
      r.Write("</html>\r\n");
    }

    /// <summary>
    /// Copies the embedded resource hyper.readme.txt into the response, and any exception is
    /// written into the plain-text body.
    /// </summary>
    void writeReadme(HttpResponse r)
    {
      r.ContentType = "text/plain";
      try
      {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly ();
        var resourceStream = assembly.GetManifestResourceStream("hyper.readme.txt");
        resourceStream.CopyTo(r.OutputStream);
      }
      catch (Exception ex)
      {
        r.Write("Can not open resource: " + ex);
      }
    }

    void writeError(HttpResponse r, string error, int statusCode)
    {
      r.ContentType = "text/plain";
      r.Write(error);
      r.StatusCode = statusCode;
    }

    /// <summary>
    /// The handler has no instance fields and keeps each request's data in locals, so reusing one
    /// instance carries no state between requests.
    /// </summary>
    public bool IsReusable
    {
      get { return true; }
    }
  }
}
