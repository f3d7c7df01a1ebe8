#!/bin/sh
# Stand-in for the controller tool (a device program) that the full preparation writes.
echo "Controller setup ran in $(pwd)"
