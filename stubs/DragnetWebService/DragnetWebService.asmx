<%-- Stand-in for the bug-tracking web service: the class is in bin/DragnetWebServiceStub.dll (DragnetWebServiceStub.csproj). --%>
<%@ WebService Language="C#" Class="DragnetWebServiceStub.DragnetWebService, DragnetWebServiceStub" %>
