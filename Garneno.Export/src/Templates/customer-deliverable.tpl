---
key: customer-deliverable
display_name: Customer deliverable
description: Customer-facing summary: engagement details, key findings and recommendations.
---
# Analysis report

## Engagement

## Executive summary

## Key findings

## Recommendations

## Sources
