<%@ Page Language="C#" AutoEventWireup="true" Inherits="facebookwebhook" %>
