<%@ Application Codebehind="Global.asax.cs" Inherits="DorveLia.MvcApplication" Language="C#" %>
