# Stand-in for the Veeam Backup & Replication PowerShell module (not the real product module).
# It lets Garneno's Advanced Veeam Mode collection run on a machine without VBR: the cmdlets
# describe this machine as the VBR server, one proxy and one repository. Put the folder that holds
# this folder on PSModulePath. ModuleVersion picks the VBR release family (12.0, 12.1 or 13).
@{
    RootModule        = 'Veeam.Backup.PowerShell.psm1'
    ModuleVersion     = '12.1.0'
    GUID              = '0c6f4f5e-7c1e-4a53-9d3a-2f4b1f0d9a11'
    Description       = 'Stand-in for the VBR PowerShell module'
    FunctionsToExport = @('Connect-VBRServer', 'Get-VBRServer', 'Get-VBRViProxy', 'Get-VBRHvProxy', 'Get-VBRRepository', 'Get-VBRBackupRepository')
}
