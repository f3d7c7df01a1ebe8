"""Stand-in for the preparation pipeline, which builds the native game from the user's disc.

It reads the disc (the chosen CUE or CHD and, for a CUE, each FILE track beside it), reporting
`SF3_STATUS {json}` lines as it goes, and identifies it by this stand-in's own rule: a CUE line
`REM PROFILE <id>`, or `PROFILE <id>` within a CHD's first MiB. It then lays down the game folder:
the stand-in game build-desktop-<build_id>/saturn.exe, the scripts in game-folder/,
native-build.txt and, last, desktop-ready.json.
"""
import argparse, hashlib, json, os, re, shutil, sys

HERE = os.path.dirname(os.path.abspath(__file__))
PAYLOAD = os.path.dirname(os.path.dirname(HERE))
MIB = 1 << 20


def status(phase, message, done=0, total=0):
    print("SF3_STATUS " + json.dumps({"phase": phase, "message": message, "done": done, "total": total}), flush=True)


def fail(message):
    status("error", message)
    sys.exit(1)


def load(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--cue", required=True)
    parser.add_argument("--work", required=True)
    parser.add_argument("--scenario", type=int, required=True)
    args = parser.parse_args()
    build_id = load(os.path.join(PAYLOAD, "package.json"))["build_id"]
    profile_dir = os.path.join(PAYLOAD, "app", "profiles")
    profiles = {p["id"]: p["scenario"] for p in (load(os.path.join(profile_dir, n)) for n in os.listdir(profile_dir))}

    source = os.path.abspath(args.cue)
    status("identify", "Identifying your disc...")
    if source.lower().endswith(".cue"):
        with open(source, encoding="utf-8", errors="replace") as f:
            text = f.read()
        tracks = [os.path.join(os.path.dirname(source), name)
                  for name in re.findall(r'^\s*FILE\s+"?(.+?)"?\s+\S+\s*$', text, re.M | re.I)]
        found = re.findall(r"^\s*REM\s+PROFILE\s+(\S+)", text, re.M | re.I)
    else:
        with open(source, "rb") as f:
            found = [m.decode() for m in re.findall(rb"PROFILE ([A-Za-z0-9_.-]+)", f.read(MIB))]
        tracks = [source]
    profile = next((p for p in found if p in profiles), None)
    if profile is None:
        fail("This disc image is not a supported revision.")
    if profiles[profile] != args.scenario:
        fail(f"This disc is Scenario {profiles[profile]}; choose that game before preparing it.")
    for track in tracks:
        if not os.path.isfile(track):
            fail(f"The track {os.path.basename(track)} named by the CUE is missing.")

    total, done = sum(-(-os.path.getsize(t) // MIB) for t in tracks), 0
    for track in tracks:
        with open(track, "rb") as f:
            while f.read(MIB):
                done += 1
                if done % 64 == 0:
                    status("read", f"Reading {os.path.basename(track)}...", done, total)

    status("build", "Building the game...", total, total)
    build_dir = "build-desktop-" + build_id
    shutil.copytree(os.path.join(HERE, "game-folder"), args.work, dirs_exist_ok=True)
    os.makedirs(os.path.join(args.work, build_dir), exist_ok=True)
    exe = shutil.copy(os.path.join(HERE, "saturn.exe"), os.path.join(args.work, build_dir, "saturn.exe"))
    with open(exe, "rb") as f:
        digest = hashlib.sha256(f.read()).hexdigest()
    with open(os.path.join(args.work, "native-build.txt"), "w", encoding="utf-8") as f:
        f.write(build_dir)
    ready = {"cue": source, "source": source, "profile_id": profile, "build_id": build_id,
             "build_directory": build_dir, "executable_sha256": digest}
    with open(os.path.join(args.work, "desktop-ready.json"), "w", encoding="utf-8") as f:
        json.dump(ready, f, indent=2)
    status("done", "The game is prepared.", total, total)


main()
