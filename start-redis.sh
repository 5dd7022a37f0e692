#!/usr/bin/env bash
# Starts the Redis the services use, on 127.0.0.1: a cluster of one master on port 6378 that holds
# every slot and one replica on port 6377. The services read values that may be stale from the
# replica when there is one (CommandFlags.PreferReplica), else from the master. Safe to run again.
# REDIS_PORT and REDIS_REPLICA_PORT choose other ports (the tests read TAG_REDIS_PORT).
set -euo pipefail
master=${REDIS_PORT:-6378}
replica=${REDIS_REPLICA_PORT:-6377}
dir=${REDIS_DIR:-/tmp/tag-redis-$master}
mkdir -p "$dir"

for port in $master $replica; do
  if ! redis-cli -p $port ping >/dev/null 2>&1; then
    rm -f "$dir/nodes-$port.conf"
    redis-server --port $port --bind 127.0.0.1 --cluster-enabled yes --cluster-config-file "$dir/nodes-$port.conf" \
      --dir "$dir" --save '' --appendonly no --daemonize yes --logfile "$dir/redis-$port.log"
  fi
done
for port in $master $replica; do
  for _ in $(seq 50); do redis-cli -p $port ping >/dev/null 2>&1 && break; sleep 0.1; done
done

if redis-cli -p $master cluster info | grep -q '^cluster_slots_assigned:0'; then
  redis-cli -p $master cluster addslotsrange 0 16383 >/dev/null
fi
if ! redis-cli -p $replica info replication | grep -q '^role:slave'; then
  redis-cli -p $replica cluster meet 127.0.0.1 $master >/dev/null
  id=$(redis-cli -p $master cluster myid)
  for _ in $(seq 50); do
    [ "$(redis-cli -p $replica cluster replicate "$id" 2>&1)" = OK ] && break
    sleep 0.2
  done
fi
for _ in $(seq 100); do
  if redis-cli -p $master cluster info | grep -q '^cluster_state:ok' &&
     redis-cli -p $replica info replication | grep -q '^master_link_status:up'; then
    echo "Redis cluster ready: master 127.0.0.1:$master, replica 127.0.0.1:$replica"
    exit 0
  fi
  sleep 0.2
done
echo "Redis cluster did not become ready (logs in $dir)" >&2
exit 1
