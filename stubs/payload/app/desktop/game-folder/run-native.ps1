# Stand-in for the start script that the full preparation writes: runs the prepared game with the
# disc, the save folder and, when headless, the vblank count, and exits with the game's exit code.
param([string]$Work, [switch]$Headless, [int]$VBlanks)
$ready = Get-Content -Raw (Join-Path $Work 'desktop-ready.json') | ConvertFrom-Json
$build = (Get-Content -Raw (Join-Path $Work 'native-build.txt')).Trim()
$arguments = @('--disc', $ready.cue, '--saves', $Work)
if ($Headless) { $arguments += @('--headless', '--vblanks', $VBlanks) }
& (Join-Path (Join-Path $Work $build) 'saturn.exe') @arguments
exit $LASTEXITCODE
