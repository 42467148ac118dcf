---
key: generic
display_name: Generic report
description: Findings, sources and the chat transcript in the standard layout.
---
# Log analysis report

## Executive summary

## Findings

## Reported issues

## Sources

## Chat transcript

## Activity log
