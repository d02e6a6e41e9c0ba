# PreCheckAzureProxy.ps1
# Reads what the App Proxy setup needs from the tenant: its id, the default connector
# group and whether a connector is already registered.
# Output: tenantId, productGroupId, True/False (an ApplicationException on failure).
param(
    [string]$path,
    [string]$msGraphToken,
    [string]$aadGraphToken,
    [string]$upn
)

$headers = @{ Authorization = "Bearer $msGraphToken" }
$appProxy = 'https://graph.microsoft.com/beta/onPremisesPublishingProfiles/applicationProxy'

try {
    $organization = (Invoke-RestMethod -Method Get -Uri 'https://graph.microsoft.com/v1.0/organization' -Headers $headers -ErrorAction Stop).value | Select-Object -First 1
    if (-not $organization) { throw "Organization not found." }

    $groups = @((Invoke-RestMethod -Method Get -Uri "$appProxy/connectorGroups" -Headers $headers -ErrorAction Stop).value)
    $group = $groups | Where-Object { $_.isDefault } | Select-Object -First 1
    if (-not $group) { $group = $groups | Select-Object -First 1 }
    if (-not $group) { throw "No App Proxy connector group found." }

    $connectors = @((Invoke-RestMethod -Method Get -Uri "$appProxy/connectors" -Headers $headers -ErrorAction Stop).value)

    [string]$organization.id
    [string]$group.id
    ($connectors.Count -gt 0)
}
catch {
    $message = $_.Exception.Message
    if ($_.ErrorDetails.Message -and -not $message.Contains($_.ErrorDetails.Message)) { $message += ' ' + ($_.ErrorDetails.Message -replace '\s+', ' ') }
    [System.ApplicationException]::new($message)
}
