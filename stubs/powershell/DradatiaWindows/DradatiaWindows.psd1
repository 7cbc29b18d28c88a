# Stand-in for Windows (not part of the program): module manifest of the Windows cmdlets the
# program runs, over the stand-in Windows state (see DradatiaWindows.psm1).
@{
    RootModule        = 'DradatiaWindows.psm1'
    ModuleVersion     = '1.0.0'
    GUID              = '6b1f4c53-8f0e-4d6a-9a57-2f1d6c0b9e41'
    Description       = 'Stand-in for Windows print, PnP, Appx and CIM cmdlets (not part of the program).'
    FunctionsToExport = @('Get-Printer', 'Add-Printer', 'Get-PrinterDriver', 'Add-PrinterDriver', 'Get-PnpDevice',
                          'Get-PnpDeviceProperty', 'Get-AppxPackage', 'Add-AppxPackage', 'Remove-AppxPackage', 'Get-AppxLog',
                          'Get-CimInstance', 'Get-WmiObject', 'Get-WindowsDriver')
    CmdletsToExport   = @()
    AliasesToExport   = @()
    VariablesToExport = @()
}
