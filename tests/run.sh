#!/usr/bin/env bash
# Starts the server with start.sh on ports of its own, the application at / and the
# same bin/ at /sub with demo codes switched off, and checks each job over HTTP.
cd "$(dirname "$0")/.."
port=${TEST_PORT:-18080}
base=http://127.0.0.1:$port
sub=$(mktemp -d)
ln -s "$PWD/src/hyper_security_server/bin" "$sub/bin"
sed 's/"true"/"false"/' src/hyper_security_server/web.config > "$sub/web.config"
PORT=$port FASTCGI_PORT=$((port + 1)) APPLICATIONS="/:src/hyper_security_server,/sub:$sub" setsid ./start.sh > "$sub/server.log" 2>&1 &
server=$!
trap 'kill -- -$server; rm -rf "$sub"' EXIT
for i in $(seq 300); do curl -sf -o /dev/null $base/securityserver/ && break; sleep 1; done

passed=0
failed=0
check()
{
  local name=$1 response=$2
  shift 2
  for expected in "$@"; do
    if [[ $response != *"$expected"* ]]; then
      echo "FAIL $name: '$expected' not in:"; echo "$response"
      failed=$((failed + 1))
      return
    fi
  done
  echo "ok $name"
  passed=$((passed + 1))
}
hash()
{
  { printf 'Debriefing Protocol'; printf '///%s' "$@"; } | md5sum | cut -c1-8
}

check "status page" "$(curl -si $base/securityserver/)" "200 OK" 'href="readme.txt"' 'href="SecurityCode.aspx"' 'href="SecurityCheck.aspx"' 'href="security_code"' 'href="security_check"'
check "readme" "$(curl -si $base/securityserver/readme.txt)" "text/plain" "Debriefing Protocol///Verify Session request///<session>///<version>"
check "unknown endpoint" "$(curl -si $base/securityserver/nothing)" "404 Not Found" "Unknown endpoint, please open 'securityserver/'"

r=$(curl -s $base/securityserver/SecurityCode.aspx)
s=$(echo "$r" | sed -n 's:.*<cookie>\([0-9]*\)</cookie>.*:\1:p')
check "security code xml" "$r" "<hash>$(hash 'Verify Session request' "$s" 1.0)</hash>" "<comment></comment>"
r=$(curl -s $base/securityserver/security_code)
s=$(echo "$r" | sed -n 's/.*"cookie": "\([0-9]*\)".*/\1/p')
h=$(hash 'Verify Session request' "$s" 1.0)
check "security code json" "$r" "\"hash\": \"$h\""
check "security check xml, token in the query" "$(curl -s "$base/securityserver/SecurityCheck.aspx?security_token=$s|$h&nr=7")" "<result>OK</result>" "<hash>$(hash 'Verify Session response' "$s" OK 7)</hash>"
check "security check json, session and hash posted" "$(curl -s -d "session=$s&hash=$h&nr=8" $base/securityserver/security_check)" '"result": "OK"' "\"hash\": \"$(hash 'Verify Session response' "$s" OK 8)\""

old=$(( ($(date +%s) - 3 * 3600 + 62135596800) * 10000000 ))
check "timeout" "$(curl -s "$base/securityserver/SecurityCheck.aspx?session=$old&hash=$(hash 'Verify Session request' $old 1.0)")" "<result>Failed</result>" "<hash>$(hash 'Verify Session response' $old Failed '')</hash>" "<comment>Timeout</comment>"
check "bad session format" "$(curl -s "$base/securityserver/SecurityCheck.aspx?session=abc&hash=$(hash 'Verify Session request' abc 1.0)")" "<comment>Bad session format</comment>"
check "wrong version" "$(curl -s "$base/securityserver/SecurityCheck.aspx?session=$s&version=2.0&hash=$(hash 'Verify Session request' "$s" 2.0)")" "<comment>Wrong version</comment>"
check "illegal hash code" "$(curl -s "$base/securityserver/SecurityCheck.aspx?session=$s&hash=0")" "<comment>Illegal hash code</comment>"
check "bad hash code" "$(curl -s "$base/securityserver/SecurityCheck.aspx?security_token=$s|12345678")" "<result>Failed</result>" "<comment>Bad hash code</comment>"
check "no demo code when switched off, under a base path" "$(curl -s $base/sub/securityserver/SecurityCode.aspx)" "<cookie>0</cookie>" "<hash>0</hash>" "does not allow security codes"

echo "$passed passed, $failed failed"
[ $failed = 0 ]
