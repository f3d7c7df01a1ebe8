# Stand-in for the save manager that the full preparation writes: reports the folder it manages and
# the interpreter that Play recorded in save-import-python.txt.
param([string]$Work)
$record = Join-Path $Work 'save-import-python.txt'
Write-Output "Save manager for $Work"
if (Test-Path $record) { Write-Output "Interpreter: $((Get-Content -Raw $record).Trim())" }
else { Write-Output 'Play has not written save-import-python.txt yet.' }
