/*
 * Names three project template kinds: empty, application and package.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace PyEditor.Core.Projects;

public enum ProjectTemplateKind { Empty, Application, Package }
