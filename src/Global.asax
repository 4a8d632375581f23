<%@ Application Inherits="PortableLicenseWeb.MvcApplication" %>
