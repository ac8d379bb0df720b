Partial Public Class ThisProject
    ' Macros: public methods without parameters.
End Class
