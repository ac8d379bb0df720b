' Generated part of the start-up class ThisProject, the project add-in's entry point.
Imports System
Imports Microsoft.VisualStudio.Tools.Applications.Runtime

<System.AddIn.AddIn("ProjectAddin")>
Partial Public Class ThisProject
    Implements IEntryPoint, IExtendedEntryPoint

    Friend ServiceProvider As IServiceProvider
    Friend Application As zenOn.IApplication
    Friend Project As zenOn.Project

    Private Sub Initialize(hostContext As IServiceProvider) Implements IEntryPoint.Initialize
        ServiceProvider = hostContext
        Dim hostItems As IHostItemProvider = CType(hostContext.GetService(GetType(IHostItemProvider)), IHostItemProvider)
        Application = CType(hostItems.GetHostObject(GetType(zenOn.Application), ""), zenOn.IApplication)
        Project = CType(hostItems.GetHostObject(GetType(zenOn.Project), HostItemCookie), zenOn.Project)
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
End Class
