# WebDeployApi.ps1
# Deploys the API's files with Web Deploy (msdeploy.exe -verb:sync between two content paths).
# Run through ExecutePS: no output, a failure is a terminating error.
param(
    [string]$webdeployPath,
    [string]$appCodePath,
    [string]$destPath
)

$ErrorActionPreference = 'Stop'

$msdeploy = Join-Path $webdeployPath 'msdeploy.exe'
if (-not (Test-Path -LiteralPath $msdeploy -PathType Leaf)) {
    throw "msdeploy.exe not found in '$webdeployPath'."
}

$log = & $msdeploy -verb:sync "-source:contentPath=$appCodePath" "-dest:contentPath=$destPath" 2>&1
if ($LASTEXITCODE -ne 0) {
    throw "msdeploy.exe failed (exit code $LASTEXITCODE): $(($log | Out-String).Trim())"
}
