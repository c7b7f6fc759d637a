/*
 * Turns STEP entity text into parameter lists and links parsed entities to one another.
 * ExtractBalancedParentheses cuts out the text inside an entity's outer parentheses, and
 * ExtractParametersFromParentheses splits that text at top-level commas. Both ignore parentheses
 * and commas inside quoted literals. GenerateGenericParameters supplies a parameter list for an
 * entity, preferring its cached raw parameters and otherwise building one by reflection.
 * ResolveEntityReferences indexes every entity by id before asking each one to resolve its
 * references, so the full map exists before any resolution runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>
/// Parses STEP files and extracts entity data
/// </summary>
public partial class StepFileParser
{
    /// <summary>
    /// Matches one whole entity line, capturing the id digits, the type word and everything between
    /// the first '(' and the last ')' before ';'. For "#12=LINE('',#5,#6);" the groups are "12",
    /// "LINE" and "'',#5,#6".
    /// </summary>
    private readonly Regex entityPattern = new(@"^#(\d+)\s*=\s*(\w+)\s*\((.*)\)\s*;\s*$", RegexOptions.Compiled);
    /// <summary>
    /// The cached list is copied, so callers can alter the result without changing the entity's
    /// RawParameters.
    /// </summary>
    private List<string> GenerateGenericParameters(StepEntity entity)
    {
        // If the entity has cached data from the parser, return it.
        if (entity.RawParameters != null && entity.RawParameters.Any())
            return new List<string>(entity.RawParameters);

        // Fallback case: Generate missing params from the Name and Description properties
        var parameters = new List<string>();

        // Look for a 'Name' property
        var type = entity.GetType();
        var nameProperty = type.GetProperty("Name");
        if (nameProperty != null && nameProperty.PropertyType == typeof(string))
        {
            var nameValue = nameProperty.GetValue(entity) as string ?? "";
            parameters.Add($"'{nameValue}'");
        }

        // Look for a optional 'Description' property
        var descriptionProerty = type.GetProperty("Description");
        if (descriptionProerty != null && descriptionProerty.PropertyType == typeof(string))
        {
            var descriptionValue = descriptionProerty.GetValue(entity) as string;
            // A null or empty description becomes the STEP unset marker "$" rather than an empty
            // quoted string.
            parameters.Add(string.IsNullOrEmpty(descriptionValue) ? "$" : $"'{descriptionValue}'");
        }

        // Final fallback if we couldn't find either
        if (!parameters.Any())
            parameters.Add("$");

        return parameters;
    }

    private void ResolveEntityReferences(StepFileData stepData, out Dictionary<long, StepEntity> entityMap)
    {
        // First, collect all entities for easy lookup
        entityMap = new Dictionary<long, StepEntity>();
        foreach (var entity in stepData.Entities)
        {
            // A later entity with the same id overwrites an earlier one in the map.
            entityMap[entity.Id] = entity;
        }

        // Then, resolve references for each entity
        foreach (var entity in stepData.Entities)
        {
            // Every id is mapped before this loop, so references to entities appearing later in
            // the file still resolve. A failure is recorded on stepData and does not stop the
            // remaining entities.
            try
            {
                entity.ResolveReferences(entityMap);
            }
            catch (Exception ex)
            {
                // Log the resolution error but continue with other entities.
                stepData.AddImportIssue($"Unable to resolve #{entity.Id} {entity.EntityType}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Expects startIndex just past an opening parenthesis and returns the text up to its matching
    /// ')', which is left out. For "A(1,(2,3))" with startIndex 2 it returns "1,(2,3)". It returns
    /// null if the data ends first.
    /// </summary>
    private string ExtractBalancedParentheses(string data, int startIndex)
    {
        var result = new StringBuilder();
        int parenthesesCount = 0;
        bool inQuotes = false;
        char quoteChar = '\0';

        for (int i = startIndex; i < data.Length; i++)
        {
            char currentChar = data[i];

            // Handle string literals
            if (!inQuotes && (currentChar == '\'' || currentChar == '"'))
            {
                inQuotes = true;
                quoteChar = currentChar;
                result.Append(currentChar);
                continue;
            }

            // A literal closes only on the character that opened it, so a ' inside a double-quoted
            // literal stays plain text.
            if (inQuotes && currentChar == quoteChar)
            {
                inQuotes = false;
                result.Append(currentChar);
                continue;
            }

            if (!inQuotes)
            {
                if (currentChar == '(')
                {
                    parenthesesCount++;
                    result.Append(currentChar);
                }
                else if (currentChar == ')')
                {
                    if (parenthesesCount == 0)
                    {
                        // This is the closing parenthesis for our entity
                        return result.ToString();
                    }

                    parenthesesCount--;
                    result.Append(currentChar);
                }
                else
                {
                    result.Append(currentChar);
                }
            }
            else
            {
                result.Append(currentChar);
            }
        }

        return null; // No balanced closing parenthesis found
    }

    /// <summary>
    /// Splits at commas outside quotes and nested parentheses, trimming each piece: "'a,b', (1,2),
    /// $" gives "'a,b'", "(1,2)" and "$". Empty input yields an empty list.
    /// </summary>
    private List<string> ExtractParametersFromParentheses(string data)
    {
        var parameters = new List<string>();
        var currentParam = new StringBuilder();
        int parenthesesCount = 0;
        bool inQuotes = false;
        char quoteChar = '\0';

        for (int i = 0; i < data.Length; i++)
        {
            char currentChar = data[i];

            // Handle string literals
            if (!inQuotes && (currentChar == '\'' || currentChar == '"'))
            {
                inQuotes = true;
                quoteChar = currentChar;
                currentParam.Append(currentChar);
                continue;
            }

            if (inQuotes && currentChar == quoteChar)
            {
                inQuotes = false;
                currentParam.Append(currentChar);
                continue;
            }

            if (!inQuotes)
            {
                if (currentChar == '(')
                {
                    parenthesesCount++;
                    currentParam.Append(currentChar);
                }
                else if (currentChar == ')')
                {
                    parenthesesCount--;
                    currentParam.Append(currentChar);
                }
                else if (currentChar == ',' && parenthesesCount == 0)
                {
                    // End of parameter
                    parameters.Add(currentParam.ToString().Trim());
                    currentParam.Clear();
                }
                else
                {
                    currentParam.Append(currentChar);
                }
            }
            else
            {
                currentParam.Append(currentChar);
            }
        }

        // Add the last parameter
        if (currentParam.Length > 0)
        {
            // The last piece is added only when the buffer is non-empty, so "1,2," gives two
            // parameters. An empty middle piece, as in "1,,2", is kept as an empty string.
            parameters.Add(currentParam.ToString().Trim());
        }

        return parameters;
    }
}
