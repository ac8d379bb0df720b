Partial Public Class MyWorkspace
    ' Macros: public methods without parameters.
End Class
