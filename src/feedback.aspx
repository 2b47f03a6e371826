<%@ Page Language="C#" %>
<html>
<body class="defaultFont">
<% if (Request.QueryString["noImage"] != "1") { %><img src="Images/Logo.gif"><br><% } %>
<% if (!String.IsNullOrEmpty(Request.Form["message"])) {
	LogWriter.WriteLog("Feedback: " + Request.Form["message"]); %>
<p>Thank you for your feedback.</p>
<% } else { %>
<form method="post">
<textarea name="message" rows="6" cols="60"></textarea><br>
<input type="submit" value="Send">
</form>
<% } %>
</body>
</html>
