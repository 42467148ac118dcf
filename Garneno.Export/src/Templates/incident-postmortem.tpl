---
key: incident-postmortem
display_name: Incident postmortem
description: Blameless review of an outage: impact, timeline, root cause and follow-up actions.
---
# Incident postmortem

## Summary

## Impact

## Timeline

## Root cause

## Findings

## Action items

## Sources
