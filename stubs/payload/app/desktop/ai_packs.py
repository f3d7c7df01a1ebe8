"""Stand-in for the optional artwork tool, which attaches packs made by a separate graphics builder.

attach --report R --profiles P --game-dir G: refuses a report (JSON; only its profile_id is read)
whose profile is not among P's profiles or is not the one prepared in G, else records it in
G/ai-packs.json. detach --game-dir G: removes G/ai-packs.json.
"""
import argparse, glob, json, os, sys


def load(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)


parser = argparse.ArgumentParser()
parser.add_argument("action", choices=("attach", "detach"))
parser.add_argument("--report")
parser.add_argument("--profiles")
parser.add_argument("--game-dir", required=True)
args = parser.parse_args()
marker = os.path.join(args.game_dir, "ai-packs.json")
if args.action == "detach":
    if os.path.exists(marker):
        os.remove(marker)
    sys.exit(0)
profile = load(args.report).get("profile_id")
prepared = load(os.path.join(args.game_dir, "desktop-ready.json")).get("profile_id")
if profile not in {load(p)["id"] for p in glob.glob(os.path.join(args.profiles, "*.json"))}:
    sys.exit(f"These packs were built for an unknown profile: {profile}.")
if profile != prepared:
    sys.exit(f"These packs were built for {profile}, but this folder holds {prepared}.")
with open(marker, "w", encoding="utf-8") as f:
    json.dump({"report": os.path.abspath(args.report), "profile_id": profile}, f, indent=2)
