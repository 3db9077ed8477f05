global using RecentDocumentMailMetadata = VelriLia.Models.RecentDocument;
