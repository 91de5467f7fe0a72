<%@ Application Language="C#" Inherits="Example.Web.Global" %>
