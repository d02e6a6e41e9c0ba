# CreateAzureProxyApp.ps1
# Creates the App Proxy application publishing internalUrl and assigns it to the
# connector group productGroupId.
# Output: the new application's id (an ApplicationException on failure).
param(
    [string]$path,
    [string]$msGraphToken,
    [string]$aadGraphToken,
    [string]$upn,
    [string]$productGroupId,
    [string]$internalUrl
)

$headers = @{ Authorization = "Bearer $msGraphToken" }
$json = 'application/json; charset=utf-8'

$app = $null
try {
    # Same naming rule as CheckAzureProxyApp.ps1
    $internal = [uri]$internalUrl
    $name = $internal.AbsolutePath.Trim('/').Split('/')[-1]
    if (-not $name) { $name = $internal.Host }

    $organization = (Invoke-RestMethod -Method Get -Uri 'https://graph.microsoft.com/v1.0/organization' -Headers $headers -ErrorAction Stop).value | Select-Object -First 1
    $initialDomain = ($organization.verifiedDomains | Where-Object { $_.isInitial } | Select-Object -First 1).name
    if (-not $initialDomain) { throw "Initial domain not found." }
    $tenant = $initialDomain -replace '\.onmicrosoft\.com$', ''
    $externalUrl = "https://$name-$tenant.msappproxy.net/".ToLowerInvariant()

    # 1. The application
    $body = @{ displayName = $name } | ConvertTo-Json
    $app = Invoke-RestMethod -Method Post -Uri 'https://graph.microsoft.com/v1.0/applications' -Headers $headers -ContentType $json -Body $body -ErrorAction Stop

    # 2. Its publishing settings
    $body = @{
        onPremisesPublishing = @{
            internalUrl                = $internalUrl
            externalUrl                = $externalUrl
            externalAuthenticationType = 'aadPreAuthentication'
        }
    } | ConvertTo-Json -Depth 5
    $null = Invoke-RestMethod -Method Patch -Uri "https://graph.microsoft.com/beta/applications/$($app.id)" -Headers $headers -ContentType $json -Body $body -ErrorAction Stop

    # 3. Its connector group
    $body = @{
        '@odata.id' = "https://graph.microsoft.com/beta/onPremisesPublishingProfiles/applicationProxy/connectorGroups/$productGroupId"
    } | ConvertTo-Json
    $null = Invoke-RestMethod -Method Put -Uri ('https://graph.microsoft.com/beta/applications/' + $app.id + '/connectorGroup/$ref') -Headers $headers -ContentType $json -Body $body -ErrorAction Stop

    [string]$app.id
}
catch {
    $message = $_.Exception.Message
    if ($_.ErrorDetails.Message -and -not $message.Contains($_.ErrorDetails.Message)) { $message += ' ' + ($_.ErrorDetails.Message -replace '\s+', ' ') }
    # Do not leave a half-configured application behind
    if ($app.id) {
        try { $null = Invoke-RestMethod -Method Delete -Uri "https://graph.microsoft.com/v1.0/applications/$($app.id)" -Headers $headers -ErrorAction Stop } catch { }
    }
    [System.ApplicationException]::new($message)
}
