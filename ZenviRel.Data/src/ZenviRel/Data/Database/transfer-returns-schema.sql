-- Devoluciones de traspasos recibidos (versión 8 del esquema). Corre una sola vez, en la
-- misma transacción que schema.sql; el permiso traspasos.devolver y su asignación a los
-- roles 1 y 2 los inserta DbInitializer junto con este archivo.

-- Una fila por borrador de devolución (document_id es el id del envío de regreso);
-- un mismo envío original puede tener varias. phase: draft -> reserved -> dispatched,
-- o cancelled.
CREATE TABLE IF NOT EXISTS transfer_return_links (
    document_id  TEXT PRIMARY KEY,
    original_id  TEXT NOT NULL,
    request_json TEXT NOT NULL,
    request_hash TEXT NOT NULL,
    phase        TEXT NOT NULL DEFAULT 'draft'
);
CREATE INDEX IF NOT EXISTS idx_transfer_return_links_original ON transfer_return_links(original_id, phase);
