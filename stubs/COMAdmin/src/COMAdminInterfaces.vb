' Stand-in for the COM+ admin type library's interfaces (Interop.COMAdmin, from Windows' comadmin.dll).
' Declared here in VB because C# reads the named indexed properties Item(i) and Value(name) only from
' imported COM interfaces, and C# source can't declare them. Only the members that EvneLio calls.
Imports System.Runtime.InteropServices

Namespace Interop.COMAdmin

    <ComImport, Guid("790C6E0B-9194-4CC9-9426-A48A63185696"), CoClass(GetType(COMAdminCatalogClass))>
    Public Interface COMAdminCatalog
        Function GetCollection(bstrCollName As String) As Object
        Sub InstallComponent(bstrApplIdOrName As String, bstrDLL As String, bstrTLB As String, bstrPSDLL As String)
        Sub ShutdownApplication(bstrApplIdOrName As String)
        Sub CreateServiceForApplication(bstrApplicationIDOrName As String, bstrServiceName As String,
            bstrStartType As String, bstrErrorControl As String, bstrDependencies As String,
            bstrRunAs As String, bstrPassword As String, bDesktopOk As Boolean)
    End Interface

    <ComImport, Guid("6EB22872-8A19-11D0-81B6-00A0C9231C29")>
    Public Interface COMAdminCatalogCollection
        ReadOnly Property Item(lIndex As Integer) As Object
        ReadOnly Property Count As Integer
        Sub Remove(lIndex As Integer)
        Function Add() As Object
        Sub Populate()
        Function SaveChanges() As Integer
    End Interface

    <ComImport, Guid("6EB22871-8A19-11D0-81B6-00A0C9231C29")>
    Public Interface COMAdminCatalogObject
        Property Value(bstrPropName As String) As Object
        ReadOnly Property Key As Object
        ReadOnly Property Name As Object
        ReadOnly Property Valid As Boolean
    End Interface

End Namespace
