#!/bin/sh
# Stand-in for the agent program that the service starts for a chat: it prints its arguments (the
# channel code and the unique string) and each line the service writes on its standard input, and
# runs until it is killed.
echo "agent: started with $*"
while read -r line; do
    echo "agent: got $line"
done
while true; do
    sleep 1
done
