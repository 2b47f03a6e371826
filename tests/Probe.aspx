<%@ Page Language="C#" %>
<% if (Request["fail"] != null) throw new Exception("probe <failed>");
if (Request["abandon"] != null) Session.Abandon(); %>
<%= Application["activeSessions"] %>|<%= Application["maxSessions"] %>|<%= Session["Theme"] %>|<%= Session["user_name"] ?? "null" %>|<%= Session["strSql"] ?? "null" %>
