# CheckAdminAzureProxy.ps1
# Checks that the signed-in user is a Global Administrator of the tenant.
# Output: True or False (an ApplicationException on failure).
param(
    [string]$path,
    [string]$msGraphToken,
    [string]$aadGraphToken,
    [string]$upn
)

$globalAdminTemplateId = '62e90394-69f5-4237-9190-012177145e10'
$headers = @{ Authorization = "Bearer $msGraphToken" }

try {
    $isAdmin = $false
    $uri = 'https://graph.microsoft.com/v1.0/users/' + [uri]::EscapeDataString($upn) + '/memberOf'
    while ($uri) {
        $page = Invoke-RestMethod -Method Get -Uri $uri -Headers $headers -ErrorAction Stop
        if (@($page.value | Where-Object { $_.roleTemplateId -eq $globalAdminTemplateId }).Count -gt 0) {
            $isAdmin = $true
        }
        $uri = $page.'@odata.nextLink'
    }
    $isAdmin
}
catch {
    $message = $_.Exception.Message
    if ($_.ErrorDetails.Message -and -not $message.Contains($_.ErrorDetails.Message)) { $message += ' ' + ($_.ErrorDetails.Message -replace '\s+', ' ') }
    [System.ApplicationException]::new($message)
}
