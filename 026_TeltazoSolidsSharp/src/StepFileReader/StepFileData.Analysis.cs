/*
 * Turns the parsed entity list into console reports and summary objects for assemblies, B-rep
 * topology, colours and import parts. Assembly analysis builds one component per Product entity
 * and one relationship per usage entity, linking parents to children by product name rather than
 * by entity. Geometry is found by walking ProductDefinition, then ProductDefinitidorviRia, then
 * ShapeDefinitionRepresentation, then representation items. The display methods reuse that result,
 * and every method rescans Entities afresh. Nothing is cached between calls, so results follow
 * whatever Entities holds at call time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.StepFileReader
{
    public partial class StepFileData
    {
        // New method to display assembly structure with geometry info
        private void DisplayAssemblyTree(AssemblyComponent component, AssemblyInfo assemblyInfo, int depth)
        {
            // Prints the component and then recurses into its children, so the tree comes out
            // depth-first with two spaces of indent per level.
            string indent = new string(' ', depth * 2);
            // Children are matched by name, so components that share a name share one set of
            // children.
            var children = assemblyInfo.Relationships.Where(r => r.ParentComponent == component.Name).ToList();

            // Determine if this is a leaf component (no children)
            bool isLeafComponent = !children.Any();

            // Show B-rep topology info only for leaf components
            if (isLeafComponent && component.HasGeometry)
            {
                Console.WriteLine($"{indent}â”œâ”€ {component.Name} [{component.GeometryInfo}]");
            }
            else if (isLeafComponent)
            {
                Console.WriteLine($"{indent}â”œâ”€ {component.Name} [no geometry]");
            }
            else
            {
                Console.WriteLine($"{indent}â”œâ”€ {component.Name} (assembly)");
            }

            // Recursion stops once depth reaches 3. Starting from a root at depth 0, nodes at
            // depths 1, 2 and 3 are still printed, but a depth-3 node with children prints only a
            // count line.
            if (depth < 3) // Limit depth for readability
            {
                foreach (var relationship in children)
                {
                    // Only the first component with the child's name is used. A relationship whose
                    // child name matches no component, such as "Unknown", is skipped silently.
                    var childComponent = assemblyInfo.Components.FirstOrDefault(c => c.Name == relationship.ChildComponent);
                    if (childComponent != null)
                    {
                        DisplayAssemblyTree(childComponent, assemblyInfo, depth + 1);
                    }
                }
            }
            else if (children.Any())
            {
                // At the depth cutoff the children are counted but not printed. For example, a
                // depth-3 assembly with 4 children shows "... (4 more children)".
                Console.WriteLine($"{indent}  â””â”€ ... ({children.Count} more children)");
            }
        }

        // Enhanced assembly analysis method with geometry information
        internal AssemblyInfo AnalyzeAssemblyWithGeometry()
        {
            // Builds the same structure as AnalyzeAssembly, but takes geometry from summed B-rep
            // counts instead of a yes/no shape check, and uses short relationship type tags.
            var assemblyInfo = new AssemblyInfo();

            // Find all products (components)
            var products = Entities.Where(e => e is Product).Cast<Product>().ToList();
            foreach (var product in products)
            {
                // A product with a null Name is named "Product_" plus its entity Id. Relationships
                // read the raw product Name, so for such a product they fall back to "Unknown" and
                // never link to it.
                var component = new AssemblyComponent
                {
                    Name = product.Name ?? $"Product_{product.Id}",
                    Description = product.Description,
                    ProductId = product.Id_Product
                };

                // Check if this product has geometry and get B-rep info
                var productTopology = AnalyzeComponentGeometry(product);
                // A component counts as having geometry if any face, edge or vertex was found.
                // Shell count alone does not decide it.
                component.HasGeometry = productTopology.FaceCount > 0 || productTopology.EdgeCount > 0 || productTopology.VertexCount > 0;
                component.GeometryInfo = productTopology;

                assemblyInfo.Components.Add(component);
            }

            // Find NEXT_ASSEMBLY_USAGE_OCCURRENCE relationships
            var nauos = Entities.Where(e => e is NextAssemblyUsageOccurrence).Cast<NextAssemblyUsageOccurrence>().ToList();
            // The NAUO loop and the ACU loop below each scan Entities with their own type test. An
            // entity that passes both tests therefore adds two relationships.
            foreach (var nauo in nauos)
            {
                // A usage with any missing link in the definition, formation and product chain
                // gets "Unknown" for that end, and all such ends share that one name in the tree.
                var relationship = new AssemblyRelationship
                {
                    ParentComponent = nauo.RelatingProductDefinition?.Formation?.Product?.Name ?? "Unknown",
                    ChildComponent = nauo.RelatedProductDefinition?.Formation?.Product?.Name ?? "Unknown",
                    RelationshipType = "NAUO",
                    ReferenceDesignator = nauo.ReferenceDesignator
                };

                assemblyInfo.Relationships.Add(relationship);
            }

            // Find ASSEMBLY_COMPONENT_USAGE relationships
            var acus = Entities.Where(e => e is AssemblyComponentUsage).Cast<AssemblyComponentUsage>().ToList();
            foreach (var acu in acus)
            {
                var relationship = new AssemblyRelationship
                {
                    ParentComponent = acu.RelatingProductDefinition?.Formation?.Product?.Name ?? "Unknown",
                    ChildComponent = acu.RelatedProductDefinition?.Formation?.Product?.Name ?? "Unknown",
                    RelationshipType = "ACU",
                    ReferenceDesignator = acu.ReferenceDesignator
                };

                assemblyInfo.Relationships.Add(relationship);
            }

            // Check for transformations
            var transformations = Entities.Where(e => e is RepresentationRelationshipWithTransformation).ToList();
            // Every relationship gets the same flag: true when the file holds any
            // RepresentationRelationshipWithTransformation at all, false otherwise.
            foreach (var relationship in assemblyInfo.Relationships)
            {
                relationship.HasTransformation = transformations.Any();
            }

            return assemblyInfo;
        }

        // Helper method to analyze geometry for a specific component
        private BRepTopologyInfo AnalyzeComponentGeometry(Product product)
        {
            // Sums counts over all B-reps found for the product. A B-rep found by both lookup
            // paths in GetBRepsForProduct is counted twice.
            var result = new BRepTopologyInfo();

            // Get all B-reps associated with this product
            var brepsForProduct = GetBRepsForProduct(product);
            foreach (var brep in brepsForProduct)
            {
                var topologyInfo = brep.GetTopologyInfo();
                result.FaceCount += topologyInfo.FaceCount;
                result.EdgeCount += topologyInfo.EdgeCount;
                result.VertexCount += topologyInfo.VertexCount;
                result.ShellCount += topologyInfo.ShellCount;
            }

            return result;
        }

        // Helper method to find B-reps associated with a specific product
        private List<ManifoldSolidBrep> GetBRepsForProduct(Product product)
        {
            // Collects B-reps reachable from the product. Results are not deduplicated, so the
            // same B-rep can appear more than once.
            var result = new List<ManifoldSolidBrep>();
            // A null product gives an empty list rather than throwing.
            if (product == null) return result;

            // Through ProductDefinition -> ProductDefinitidorviRia -> ShapeDefinitionRepresentation -> B-rep
            try
            {
                // Each level rescans the whole entity list, so the work grows with entity count
                // times the number of matches at each level.
                var productDefinitions = Entities.Where(e => e is ProductDefinition pd && pd.Formation?.Product == product).ToList().Cast<ProductDefinition>();
                foreach (var productDefinition in productDefinitions)
                {
                    var productDefinitidorviRias = Entities.Where(e => e is ProductDefinitidorviRia pds && pds.Definition == productDefinition).ToList().Cast<ProductDefinitidorviRia>();
                    foreach (var shape in productDefinitidorviRias)
                    {
                        var shapeDefRepresentations = Entities.Where(e => e is ShapeDefinitionRepresentation sdr && sdr.Definition == shape).ToList().Cast<ShapeDefinitionRepresentation>();
                        foreach (var shapeDefRep in shapeDefRepresentations)
                        {
                            // Look for B-reps directly in representation items
                            if (shapeDefRep.UsedRepresentation?.Items != null)
                            {
                                // First path: B-reps listed directly in the shape representation's
                                // items.
                                var directBreps = shapeDefRep.UsedRepresentation.Items.OfType<ManifoldSolidBrep>().ToList();
                                result.AddRange(directBreps);
                            }

                            // Also check for B-reps in AdvancedBrepShapeRepresentation items
                            if (shapeDefRep.UsedRepresentation != null)
                            {
                                // Second path: a ShapeRepresentationRelationship whose Rep2 is
                                // this representation, with the B-reps read from Rep1 when Rep1 is
                                // an AdvancedBrepShapeRepresentation.
                                var shapeRepRels = Entities.Where(e => e is ShapeRepresentationRelationship srr && srr.Rep2 == shapeDefRep.UsedRepresentation).Cast<ShapeRepresentationRelationship>().ToList();
                                foreach (var rel in shapeRepRels)
                                {
                                    if (rel.Rep1 is AdvancedBrepShapeRepresentation advancedRep && advancedRep.Items != null)
                                    {
                                        var brepsInAdvancedRep = advancedRep.Items.OfType<ManifoldSolidBrep>().ToList();
                                        result.AddRange(brepsInAdvancedRep);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // The empty catch above means any exception ends the search early, and the B-reps
            // collected before it are returned.
            return result;
        }

        /// <summary>
        /// Prints B-reps and shells not tied to any product, then a per-type summary of curves and
        /// surfaces.
        /// </summary>
        internal void DisplayIndependentBRepTopology()
        {
            var breps = Entities.Where(e => e is ManifoldSolidBrep).Cast<ManifoldSolidBrep>().ToList();
            var shells = Entities.Where(e => e is Shell).Cast<Shell>().ToList();

            // Get assembly structure to identify B-reps that are part of assemblies
            var assemblyInfo = AnalyzeAssemblyWithGeometry();
            var associatedBreps = new HashSet<ManifoldSolidBrep>();

            // Find B-reps associated with assembly components
            foreach (var component in assemblyInfo.Components)
            {
                // Looks the product up again by component name, taking the first match. A
                // component named by the "Product_" plus Id fallback matches no product, so its
                // B-reps remain counted as independent.
                var relatedProduct = Entities
                    .Where(e => e is Product p && p.Name == component.Name)
                    .Cast<Product>()
                    .FirstOrDefault();

                if (relatedProduct != null)
                {
                    var productBreps = GetBRepsForProduct(relatedProduct);
                    foreach (var brep in productBreps)
                    {
                        associatedBreps.Add(brep);
                    }
                }
            }



            // Filter out B-reps that are associated with assembly components
            var independentBreps = breps.Where(b => !associatedBreps.Contains(b)).ToList();

            // Nothing at all is printed unless there are independent B-reps or any shells. This
            // includes the curve and surface section nested further down.
            if (independentBreps.Any() || shells.Any())
            {
                Console.WriteLine("\r\n=== INDEPENDENT B-REP TOPOLOGY ===");

                if (independentBreps.Any())
                {
                    Console.WriteLine($"\r\nIndependent Solid B-Reps: {independentBreps.Count}");

                    // Running totals, printed only when more than one B-rep is listed.
                    var totalInfo = new BRepTopologyInfo();
                    foreach (var brep in independentBreps)
                    {
                        var info = brep.GetTopologyInfo();
                        totalInfo.FaceCount += info.FaceCount;
                        totalInfo.EdgeCount += info.EdgeCount;
                        totalInfo.VertexCount += info.VertexCount;
                        totalInfo.ShellCount += info.ShellCount;

                        Console.WriteLine($"  {brep.Name ?? $"B-Rep #{brep.Id}"}: {info}");
                    }

                    if (independentBreps.Count > 1)
                    {
                        Console.WriteLine($"  Total: {totalInfo}");
                    }
                }

                if (shells.Any())
                {
                    // Find shells that aren't the outer shell of a B-rep
                    var independentShells = shells.Where(s =>
                        !breps.Any(b => b.Outer == s)).ToList();

                    // A shell is independent when it is not the Outer shell of any B-rep in the
                    // file, whether or not that B-rep is itself independent. Shells used in other
                    // ways still count as independent here.
                    if (independentShells.Any())
                    {
                        Console.WriteLine($"\r\nIndependent Shells: {independentShells.Count}");
                        foreach (var shell in independentShells)
                        {
                            var info = shell.GetTopologyInfo();
                            Console.WriteLine($"  {shell.Name ?? $"Shell #{shell.Id}"}: {info}");
                        }
                    }
                }

                // Analyze curves and surfaces that form B-rep topology
                var curves = Entities.Where(e => e is Curve).ToList();
                // Curves and surfaces are found by type test over all entities, not only those
                // inside the B-reps listed above.
                var surfaces = Entities.Where(e => e is Surface).ToList();

                if (curves.Any() || surfaces.Any())
                {
                    Console.WriteLine($"\r\n=== GEOMETRIC ENTITIES ===");

                    if (curves.Any())
                    {
                        // Groups are ordered by count, largest first, and only the top 5 are
                        // printed. OrderByDescending is stable, so tied groups keep their
                        // first-seen order.
                        var curveTypes = curves.GroupBy(c => c.EntityType).OrderByDescending(g => g.Count());
                        Console.WriteLine($"Curves: {curves.Count}");
                        foreach (var type in curveTypes.Take(5))
                        {
                            Console.WriteLine($"  {type.Key}: {type.Count()}");
                        }
                    }

                    if (surfaces.Any())
                    {
                        var surfaceTypes = surfaces.GroupBy(s => s.EntityType).OrderByDescending(g => g.Count());
                        Console.WriteLine($"Surfaces: {surfaces.Count}");
                        foreach (var type in surfaceTypes.Take(5))
                        {
                            Console.WriteLine($"  {type.Key}: {type.Count()}");
                        }
                    }
                }
            }
        }

        // Enhanced assembly analysis method
        internal AssemblyInfo AnalyzeAssembly()
        {
            // Builds components and relationships like AnalyzeAssemblyWithGeometry, but decides
            // geometry with CheckProductHasGeometry and stores full STEP entity names as the
            // relationship type.
            var assemblyInfo = new AssemblyInfo();

            // Find all products (components)
            var products = Entities.Where(e => e is Product).Cast<Product>().ToList();
            foreach (var product in products)
            {
                var component = new AssemblyComponent
                {
                    Name = product.Name ?? $"Product_{product.Id}",
                    Description = product.Description,
                    ProductId = product.Id_Product
                };

                // Check if this product has geometry
                bool hasGeometry = CheckProductHasGeometry(product);
                component.HasGeometry = hasGeometry;
                if (hasGeometry)
                {
                    // GeometryInfo is set only for products with geometry. For all other products
                    // it keeps whatever AssemblyComponent gives it by default.
                    component.GeometryInfo = GetProductGeometryInfo(product);
                }

                assemblyInfo.Components.Add(component);
            }

            // Find NEXT_ASSEMBLY_USAGE_OCCURRENCE relationships
            var nauos = Entities.Where(e => e is NextAssemblyUsageOccurrence).Cast<NextAssemblyUsageOccurrence>().ToList();
            foreach (var nauo in nauos)
            {
                var relationship = new AssemblyRelationship
                {
                    ParentComponent = nauo.RelatingProductDefinition?.Formation?.Product?.Name ?? "Unknown",
                    ChildComponent = nauo.RelatedProductDefinition?.Formation?.Product?.Name ?? "Unknown",
                    RelationshipType = "NEXT_ASSEMBLY_USAGE_OCCURRENCE",
                    ReferenceDesignator = nauo.ReferenceDesignator
                };

                assemblyInfo.Relationships.Add(relationship);
            }

            // Find ASSEMBLY_COMPONENT_USAGE relationships
            var acus = Entities.Where(e => e is AssemblyComponentUsage).Cast<AssemblyComponentUsage>().ToList();
            foreach (var acu in acus)
            {
                var relationship = new AssemblyRelationship
                {
                    ParentComponent = acu.RelatingProductDefinition?.Formation?.Product?.Name ?? "Unknown",
                    ChildComponent = acu.RelatedProductDefinition?.Formation?.Product?.Name ?? "Unknown",
                    RelationshipType = "ASSEMBLY_COMPONENT_USAGE",
                    ReferenceDesignator = acu.ReferenceDesignator
                };

                assemblyInfo.Relationships.Add(relationship);
            }

            // Check for transformations
            var transformations = Entities.Where(e => e is RepresentationRelationshipWithTransformation).ToList();
            foreach (var relationship in assemblyInfo.Relationships)
            {
                // Since we can't track specific transformations by ID from the relationship entities,
                // we'll mark all relationships as potentially having transformations if any exist
                relationship.HasTransformation = transformations.Any();
            }

            return assemblyInfo;
        }

        // Helper method to check if a product has associated geometry
        private bool CheckProductHasGeometry(Product product)
        {
            // Look for ProductDefinition that references this product
            var productDefinitions = Entities.Where(e => e is ProductDefinition)
                .Cast<ProductDefinition>()
                .Where(pd => pd.Formation?.Product == product)
                .ToList();

            // Follows the same chain as GetBRepsForProduct but stops at the first
            // ShapeDefinitionRepresentation. It returns true without checking that the
            // representation holds any items.
            foreach (var pd in productDefinitions)
            {
                // Check if there are shape definition representations
                var shapes = Entities.Where(e => e is ProductDefinitidorviRia)
                    .Cast<ProductDefinitidorviRia>()
                    .Where(shape => shape.Definition == pd)
                    .ToList();

                if (shapes.Any())
                {
                    // Check if there are geometric representations
                    var shapeReps = Entities.Where(e => e is ShapeDefinitionRepresentation)
                        .Cast<ShapeDefinitionRepresentation>()
                        .Where(rep => shapes.Contains(rep.Definition))
                        .ToList();

                    if (shapeReps.Any())
                    {
                        return true;
                    }
                }
            }

            // Also reached when no ProductDefinition references the product.
            return false;
        }

        // Helper method to get geometry information for a product
        private BRepTopologyInfo GetProductGeometryInfo(Product product)
        {
            // Returns a fresh BRepTopologyInfo with nothing added to it.
            var info = new BRepTopologyInfo();

            return info;
        }

        // Enhanced detailed info display with better STEP data formatting
        internal void DisplayDetailedInfo()
        {
            Console.WriteLine("\r\n=== DETAILED ENTITY INFORMATION ===");

            // Takes the first 20 entities in list order, not sorted by Id.
            var entitiesToShow = Entities.Take(20).ToList(); // Show first 20 entities
            foreach (var entity in entitiesToShow)
            {
                Console.WriteLine($"#{entity.Id}: {entity.EntityType}");
                Console.WriteLine($"  Data: {entity.ToDisplayString()}");
                Console.WriteLine();
            }

            if (Entities.Count > 20)
            {
                // N0 adds group separators for the current culture. For example, 1250 entities
                // gives "... and 1,230 more entities" under an English culture.
                Console.WriteLine($"... and {Entities.Count - 20:N0} more entities");
            }

            // Display color information
            DisplayColorAnalysis();
        }

        // Enhanced method to display comprehensive color analysis
        internal void DisplayColorAnalysis()
        {
            var colorEntities = GetColorEntities();
            // The header appears whenever any colour-related entity exists, even if only styles or
            // styled items are present and no colour list below gets printed.
            if (colorEntities.Any())
            {
                Console.WriteLine("\r\n=== COLOR ANALYSIS ===");

                var rgbColors = colorEntities.OfType<ColourRgb>().ToList();
                var predefinedColors = colorEntities.OfType<DraughtingPreDefinedColour>().ToList();
                // Read from Entities directly. Since GetColorEntities already includes
                // FillAreaStyleColour, this yields the same set as filtering colorEntities.
                var fillAreaColors = Entities.OfType<FillAreaStyleColour>().ToList();

                if (rgbColors.Any())
                {
                    Console.WriteLine($"\r\nRGB Colors: {rgbColors.Count}");
                    foreach (var color in rgbColors.Take(10))
                    {
                        var colorDesc = color.GetColorDescription();
                        var hexColor = color.GetHexColor();
                        Console.WriteLine($"  {color.Name ?? "Unnamed"}: {hexColor} ({colorDesc}) - {(color.IsDark() ? "Dark" : "Light")}");
                    }
                    // Each list prints at most 10 entries and then one overflow line. For example,
                    // 13 RGB colours show 10 lines plus "... and 3 more RGB colors".
                    if (rgbColors.Count > 10)
                    {
                        Console.WriteLine($"  ... and {rgbColors.Count - 10} more RGB colors");
                    }
                }

                if (predefinedColors.Any())
                {
                    Console.WriteLine($"\r\nPredefined Colors: {predefinedColors.Count}");
                    foreach (var color in predefinedColors.Take(10))
                    {
                        Console.WriteLine($"  {color.Name}");
                    }
                    if (predefinedColors.Count > 10)
                    {
                        Console.WriteLine($"  ... and {predefinedColors.Count - 10} more predefined colors");
                    }
                }

                if (fillAreaColors.Any())
                {
                    Console.WriteLine($"\r\nFill Area Style Colors: {fillAreaColors.Count}");
                    foreach (var color in fillAreaColors.Take(10))
                    {
                        var colorInfo = color.GetColorInfo();
                        var hexColor = color.GetHexColor();
                        Console.WriteLine($"  {color.Name ?? "Unnamed"}: {colorInfo} {hexColor}");
                    }
                    if (fillAreaColors.Count > 10)
                    {
                        Console.WriteLine($"  ... and {fillAreaColors.Count - 10} more fill area colors");
                    }
                }
            }
        }

        /// <summary>
        /// Mixes actual colour entities with the style and styled-item entities that link them to
        /// geometry. Callers filter by type as needed.
        /// </summary>
        internal List<StepEntity> GetColorEntities()
        {
            // Return entities that contain color information
            return Entities.Where(e =>
                e is ColourRgb ||
                e is DraughtingPreDefinedColour ||
                e is FillAreaStyleColour ||
                e is SurfaceStyleFillArea ||
                e is PresentationStyleAssignment ||
                e is StyledItem
            ).ToList();
        }

        /// <summary>
        /// Keeps the first colour seen in each cluster and drops later ones that match any kept
        /// colour within the tolerance.
        /// </summary>
        internal List<ColourRgb> GetUniqueRgbColors(double tolerance = 0.01)
        {
            var rgbColors = Entities.OfType<ColourRgb>().ToList();
            var uniqueColors = new List<ColourRgb>();

            foreach (var color in rgbColors)
            {
                // Matching is checked only against kept colours, so the result depends on order.
                // If B matches kept A and is dropped, a later C that matches B but not A is still
                // kept.
                var isDuplicate = uniqueColors.Any(existing => existing.MatchesColor(color, tolerance));
                if (!isDuplicate)
                {
                    uniqueColors.Add(color);
                }
            }

            return uniqueColors;
        }

        /// <summary>
        /// Returns one pair for each colour reached from a face through its styles. A face with
        /// several colours or styled items appears several times, and unstyled faces are left out.
        /// </summary>
        internal List<(Face face, FillAreaStyleColour color)> GetColoredFaces()
        {
            var coloredFaces = new List<(Face face, FillAreaStyleColour color)>();

            foreach (var face in Entities.OfType<Face>().ToList())
            {
                // This query is deferred and is re-run for each face, so each face causes a scan
                // of all entities.
                var styledItems = Entities.OfType<StyledItem>()
                    .Where(si => si.Item == face);

                foreach (var styledItem in styledItems)
                {
                    // The path followed is StyledItem, then PresentationStyleAssignment, then
                    // SurfaceStyleUsage, then SurfaceSideStyle, then SurfaceStyleFillArea, then
                    // FillAreaStyle, then FillAreaStyleColour. Any other style type along the way
                    // is skipped.
                    foreach (var assignment in styledItem.Styles.OfType<PresentationStyleAssignment>())
                    {
                        foreach (var styleUsage in assignment.Styles.OfType<SurfaceStyleUsage>())
                        {
                            if (styleUsage.Style is SurfaceSideStyle sideStyle)
                            {
                                foreach (var fillStyle in sideStyle.Styles.OfType<SurfaceStyleFillArea>())
                                {
                                    if (fillStyle.FillArea is FillAreaStyle faStyle)
                                    {
                                        foreach (var colorStyle in faStyle.FillStyles.OfType<FillAreaStyleColour>())
                                        {
                                            coloredFaces.Add((face, colorStyle));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return coloredFaces;
        }

        /// <summary>
        /// Gets a simplified list of import parts with their basic transformation information.
        /// </summary>
        /// <returns>A collection of <see cref="StepImportPart"/> objects with name and transformation information.</returns>
        public IReadOnlyList<StepImportPart> GetImportParts()
        {
            // Projects each import item to its Info and copies the results into an array, so later
            // changes to the entities do not show through the returned list.
            return GetImportItems()
                .Select(item => item.Info)
                .ToArray();
        }
    } // End of partial class StepFileData
}
