<%@ Application Inherits="Example.Global" Language="C#" %>
