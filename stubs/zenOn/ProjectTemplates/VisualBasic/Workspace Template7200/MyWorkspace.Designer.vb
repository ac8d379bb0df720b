' Generated part of the start-up class MyWorkspace, the workspace add-in's entry point.
Imports System
Imports Microsoft.VisualStudio.Tools.Applications.Runtime

<System.AddIn.AddIn("WorkspaceAddin")>
Partial Public Class MyWorkspace
    Implements IEntryPoint, IExtendedEntryPoint

    Friend ServiceProvider As IServiceProvider
    Friend Application As zenOn.IApplication
    Friend Workspace As zenOn.ZenWorkspace

    Private Sub Initialize(hostContext As IServiceProvider) Implements IEntryPoint.Initialize
        ServiceProvider = hostContext
        Dim hostItems As IHostItemProvider = CType(hostContext.GetService(GetType(IHostItemProvider)), IHostItemProvider)
        Application = CType(hostItems.GetHostObject(GetType(zenOn.Application), ""), zenOn.IApplication)
        Workspace = CType(hostItems.GetHostObject(GetType(zenOn.ZenWorkspace), HostItemCookie), zenOn.ZenWorkspace)
    End Sub

    Private Sub InitializeDataBindings() Implements IEntryPoint.InitializeDataBindings
    End Sub

    Private Sub FinishInitialization() Implements IEntryPoint.FinishInitialization
        Startup()
    End Sub

    Private Sub OnShutdown() Implements IEntryPoint.OnShutdown
        Shutdown()
    End Sub

    Private Function GetEntryPointObject() As Object Implements IExtendedEntryPoint.GetEntryPointObject
        Return Me
    End Function

    Partial Private Sub Startup()
    End Sub

    Partial Private Sub Shutdown()
    End Sub

    Public Sub StartWizard(className As String)
        CType(Me.GetType().Assembly.CreateInstance(className), System.Windows.Forms.Form).Show()
    End Sub
End Class
