<%-- Stand-in for the bug-tracking web service: the class is in bin/DragnetWebServiceStub.exe (DragnetWebServiceStub.csproj). --%>
<%@ WebService Language="C#" Class="DragnetWebServiceStub.DragnetWebService, DragnetWebServiceStub" %>
