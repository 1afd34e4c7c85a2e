' Stand-in for the COM+ catalog (the COMAdminCatalog coclass of Windows' comadmin.dll). Plain managed
' classes, so New COMAdminCatalog() needs no COM. The catalog is an XML file, named by the environment
' variable COMADMIN_CATALOG or else COMAdminCatalog.xml beside this assembly:
'   <Catalog><Application ID="{guid}" Name="..." (other catalog properties)>
'     <Process/> (while running)  <Service Name="..." StartType="..." .../>  <Component Dll="..."/>
'   </Application></Catalog>
Imports System.IO
Imports System.Linq
Imports System.Runtime.InteropServices
Imports System.Xml.Linq

Namespace Interop.COMAdmin

    ''' <summary>
    ''' Keeps COM+ applications as elements of an XML file that each call loads afresh, changes and
    ''' writes back; unlike the Windows catalog, nothing is registered, installed or shut down
    ''' outside that file.
    ''' </summary>
    Public Class COMAdminCatalogClass
        Implements COMAdminCatalog

        ' The catalog's error for an object it does not hold (COMADMIN_E_OBJECT_DOES_NOT_EXIST).
        Private Const ObjectDoesNotExist As Integer = &H80110809

        Friend Shared ReadOnly Property FilePath As String
            Get
                Dim configured = Environment.GetEnvironmentVariable("COMADMIN_CATALOG")
                If Not String.IsNullOrEmpty(configured) Then Return configured
                Return Path.Combine(Path.GetDirectoryName(GetType(COMAdminCatalogClass).Assembly.Location), "COMAdminCatalog.xml")
            End Get
        End Property

        Friend Shared Function Load() As XElement
            Return If(File.Exists(FilePath), XElement.Load(FilePath), New XElement("Catalog"))
        End Function

        Public Function GetCollection(bstrCollName As String) As Object Implements COMAdminCatalog.GetCollection
            ' Only the Applications collection is served, while the Windows catalog also exposes
            ' others such as ComputerList and Partitions, which throw here.
            If bstrCollName <> "Applications" Then Throw New COMException($"No collection '{bstrCollName}' in the catalog.", ObjectDoesNotExist)
            Return New COMAdminCatalogCollectionClass()
        End Function

        Public Sub ShutdownApplication(bstrApplIdOrName As String) Implements COMAdminCatalog.ShutdownApplication
            Change(bstrApplIdOrName, Sub(app) app.Elements("Process").Remove())
        End Sub

        ''' <summary>
        ''' bstrTLB and bstrPSDLL are ignored, whereas the Windows catalog also installs the type
        ''' library and proxy-stub DLL they name; here the DLL path is only recorded as a Component
        ''' element under the application.
        ''' </summary>
        Public Sub InstallComponent(bstrApplIdOrName As String, bstrDLL As String, bstrTLB As String, bstrPSDLL As String) Implements COMAdminCatalog.InstallComponent
            If Not File.Exists(bstrDLL) Then Throw New FileNotFoundException("Component DLL not found.", bstrDLL)
            Change(bstrApplIdOrName, Sub(app) app.Add(New XElement("Component", New XAttribute("Dll", bstrDLL))))
        End Sub

        ' The password is not kept: the catalog never hands it back.
        Public Sub CreateServiceForApplication(bstrApplicationIDOrName As String, bstrServiceName As String,
            bstrStartType As String, bstrErrorControl As String, bstrDependencies As String,
            bstrRunAs As String, bstrPassword As String, bDesktopOk As Boolean) Implements COMAdminCatalog.CreateServiceForApplication
            ' The Windows catalog registers an actual Windows service for the application, but
            ' this only records its settings under the application in the file, and the
            ' duplicate-name check sees only services recorded there.
            Change(bstrApplicationIDOrName,
                Sub(app)
                    If app.Parent.Elements("Application").Elements("Service").Any(Function(s) s.@Name = bstrServiceName) Then
                        Throw New InvalidOperationException($"The service '{bstrServiceName}' already exists.")
                    End If
                    app.Add(New XElement("Service", New XAttribute("Name", bstrServiceName), New XAttribute("StartType", bstrStartType),
                        New XAttribute("ErrorControl", bstrErrorControl), New XAttribute("Dependencies", bstrDependencies),
                        New XAttribute("RunAs", bstrRunAs), New XAttribute("DesktopOk", bDesktopOk)))
                End Sub)
        End Sub

        ' Finds the application by its ID ("{guid}") or name, changes it and writes the catalog back.
        Private Shared Sub Change(applIdOrName As String, action As Action(Of XElement))
            Dim catalog = Load()
            Dim app = catalog.Elements("Application").FirstOrDefault(
                Function(a) String.Equals(a.@ID, applIdOrName, StringComparison.OrdinalIgnoreCase) OrElse a.@Name = applIdOrName)
            If app Is Nothing Then Throw New COMException($"COM+ application '{applIdOrName}' does not exist.", ObjectDoesNotExist)
            action(app)
            catalog.Save(FilePath)
        End Sub
    End Class

    ' The "Applications" collection: a copy of the file's applications from Populate on; SaveChanges
    ' writes back only the added, changed and removed ones.
    Public Class COMAdminCatalogCollectionClass
        Implements COMAdminCatalogCollection

        Private ReadOnly items As New List(Of COMAdminCatalogObjectClass)
        Private ReadOnly removedIDs As New List(Of String)

        Public Sub Populate() Implements COMAdminCatalogCollection.Populate
            items.Clear()
            removedIDs.Clear()
            items.AddRange(COMAdminCatalogClass.Load().Elements("Application").Select(Function(a) New COMAdminCatalogObjectClass(a, a.@ID)))
        End Sub

        Public ReadOnly Property Item(lIndex As Integer) As Object Implements COMAdminCatalogCollection.Item
            Get
                Return items(lIndex)
            End Get
        End Property

        Public ReadOnly Property Count As Integer Implements COMAdminCatalogCollection.Count
            Get
                Return items.Count
            End Get
        End Property

        Public Function Add() As Object Implements COMAdminCatalogCollection.Add
            Dim app As New COMAdminCatalogObjectClass(New XElement("Application"), Nothing)
            app.Value("ID") = "{" & Guid.NewGuid().ToString().ToUpperInvariant() & "}"
            items.Add(app)
            Return app
        End Function

        Public Sub Remove(lIndex As Integer) Implements COMAdminCatalogCollection.Remove
            If items(lIndex).LoadedID IsNot Nothing Then removedIDs.Add(items(lIndex).LoadedID)
            items.RemoveAt(lIndex)
        End Sub

        Public Function SaveChanges() As Integer Implements COMAdminCatalogCollection.SaveChanges
            Dim catalog = COMAdminCatalogClass.Load()
            catalog.Elements("Application").Where(Function(a) removedIDs.Contains(a.@ID)).Remove()
            Dim changed = items.Where(Function(i) i.Changed).ToList()
            For Each app In changed
                Dim stored = catalog.Elements("Application").FirstOrDefault(Function(a) a.@ID = app.LoadedID)
                If stored Is Nothing Then catalog.Add(New XElement(app.Element)) Else stored.ReplaceAttributes(app.Element.Attributes())
                app.LoadedID = app.Element.@ID
                app.Changed = False
            Next
            catalog.Save(COMAdminCatalogClass.FilePath)
            SaveChanges = removedIDs.Count + changed.Count
            removedIDs.Clear()
        End Function
    End Class

    ' One application: its catalog properties are the attributes of its element.
    Public Class COMAdminCatalogObjectClass
        Implements COMAdminCatalogObject

        Friend ReadOnly Element As XElement
        Friend LoadedID As String
        Friend Changed As Boolean

        Friend Sub New(element As XElement, loadedID As String)
            Me.Element = New XElement(element)
            Me.LoadedID = loadedID
        End Sub

        ' Enums are kept as their numbers, as the catalog does; Password is write-only and not kept.
        Public Property Value(bstrPropName As String) As Object Implements COMAdminCatalogObject.Value
            Get
                Return Element.Attribute(bstrPropName)?.Value
            End Get
            Set(value As Object)
                If bstrPropName = "Password" Then Return
                If TypeOf value Is [Enum] Then value = Convert.ToInt32(value)
                Element.SetAttributeValue(bstrPropName, value)
                Changed = True
            End Set
        End Property

        Public ReadOnly Property Key As Object Implements COMAdminCatalogObject.Key
            Get
                Return Value("ID")
            End Get
        End Property

        Public ReadOnly Property Name As Object Implements COMAdminCatalogObject.Name
            Get
                Return Value("Name")
            End Get
        End Property

        Public ReadOnly Property Valid As Boolean Implements COMAdminCatalogObject.Valid
            Get
                Return Guid.TryParse(CStr(Key), Nothing) AndAlso Name IsNot Nothing
            End Get
        End Property
    End Class

End Namespace
