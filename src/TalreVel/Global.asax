<%@ Application Codebehind="Global.asax.cs" Inherits="TalreVel.MvcApplication" Language="C#" %>
