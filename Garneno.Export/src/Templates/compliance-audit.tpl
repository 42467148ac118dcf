---
key: compliance-audit
display_name: Compliance audit
description: Audit-ready record: what was reviewed, findings against controls, and the full activity trail.
---
# Compliance audit report

## Audit scope

## Sources reviewed

## Findings

## Exceptions and gaps

## Activity log
