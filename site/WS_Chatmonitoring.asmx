<%@ WebService Language="C#" Class="WS_ChatMonitoring" %>
