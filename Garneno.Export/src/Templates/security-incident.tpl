---
key: security-incident
display_name: Security incident
description: Security event write-up: scope, indicators, affected systems, containment and evidence.
---
# Security incident report

## Executive summary

## Scope and affected systems

## Indicators

## Findings

## Containment and remediation

## Evidence sources

## Activity log
