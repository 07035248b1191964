-- Traspasos entre sucursales (versión 7 del esquema). Corre una sola vez, en la misma
-- transacción que schema.sql. Sólo TransferRepository usa estas tablas.
-- Los identificadores locales (local_product_id, local_lot_id, ...) no llevan REFERENCES a
-- productos ni lotes: MantenimientoRepository.RestablecerAlPuntoInicial borra esas tablas y
-- conserva el historial de traspasos.

-- Una sola fila (id=1) que crea TransferRepository.Bind; los contadores parten de cero.
CREATE TABLE IF NOT EXISTS transfer_state (
    id                   INTEGER PRIMARY KEY CHECK (id = 1),
    account_id           TEXT NOT NULL,
    business_id          TEXT NOT NULL,
    branch_id            TEXT NOT NULL,
    database_id          TEXT NOT NULL,
    device_id            TEXT,
    generation           INTEGER NOT NULL DEFAULT 0,
    epoch                TEXT NOT NULL,
    enabled              INTEGER NOT NULL DEFAULT 0,
    local_stock_sequence INTEGER NOT NULL DEFAULT 0,
    server_ack_sequence  INTEGER NOT NULL DEFAULT 0,
    sync_cursor          INTEGER NOT NULL DEFAULT 0,
    blocked_reason       TEXT
);

-- Copia local de cada documento (propio o recibido de la nube) con su carga y hash.
CREATE TABLE IF NOT EXISTS transfer_documents (
    id                    TEXT PRIMARY KEY,
    source_branch_id      TEXT NOT NULL,
    destination_branch_id TEXT NOT NULL,
    direction             TEXT NOT NULL,
    state                 TEXT NOT NULL,
    payload               TEXT NOT NULL,
    payload_hash          TEXT NOT NULL,
    local_request_hash    TEXT,
    created_utc           TEXT,
    updated_utc           TEXT,
    user_id               INTEGER
);
CREATE INDEX IF NOT EXISTS idx_transfer_documents_actualizado ON transfer_documents(updated_utc);

CREATE TABLE IF NOT EXISTS transfer_lines (
    document_id         TEXT NOT NULL REFERENCES transfer_documents(id),
    line_id             INTEGER NOT NULL,
    source_product_guid TEXT NOT NULL,
    local_product_id    INTEGER,
    product_name        TEXT,
    barcode             TEXT,
    unit                TEXT NOT NULL,
    source_lot_guid     TEXT NOT NULL,
    local_source_lot_id INTEGER,
    lot_code            TEXT,
    expiry_date         TEXT,
    medication_json     TEXT,
    quantity            TEXT NOT NULL DEFAULT '0',
    source_unit_cost    TEXT NOT NULL DEFAULT '0',
    received_quantity   TEXT NOT NULL DEFAULT '0',
    PRIMARY KEY (document_id, line_id)
);

-- Clave estable de cada producto y lote locales, reutilizada en todos los envíos.
CREATE TABLE IF NOT EXISTS transfer_products (
    local_product_id INTEGER PRIMARY KEY,
    product_guid     TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS transfer_lots (
    local_lot_id INTEGER PRIMARY KEY,
    lot_guid     TEXT NOT NULL UNIQUE
);

-- Último producto local confirmado para cada producto de la sucursal de origen.
CREATE TABLE IF NOT EXISTS transfer_mappings (
    source_branch_id    TEXT NOT NULL,
    source_product_guid TEXT NOT NULL,
    local_product_id    INTEGER NOT NULL,
    confirmed_user_id   INTEGER,
    confirmed_utc       TEXT,
    PRIMARY KEY (source_branch_id, source_product_guid)
);

-- Operaciones que movieron inventario y esperan el acuse de la nube.
CREATE TABLE IF NOT EXISTS transfer_outbox (
    operation_id   TEXT PRIMARY KEY,
    operation_type TEXT NOT NULL,
    document_id    TEXT NOT NULL,
    receipt_id     TEXT,
    payload        TEXT NOT NULL,
    payload_hash   TEXT NOT NULL,
    request_hash   TEXT,
    local_sequence INTEGER NOT NULL,
    created_utc    TEXT,
    acknowledged   INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_transfer_outbox_pendientes ON transfer_outbox(acknowledged, local_sequence);

-- Recepciones: prepared -> reserved -> applied -> acked, o prepared -> rejected.
CREATE TABLE IF NOT EXISTS transfer_receipts (
    id             TEXT PRIMARY KEY,
    document_id    TEXT NOT NULL,
    payload        TEXT NOT NULL,
    payload_hash   TEXT NOT NULL,
    phase          TEXT NOT NULL DEFAULT 'prepared',
    user_id        INTEGER NOT NULL,
    created_utc    TEXT,
    local_sequence INTEGER
);
CREATE INDEX IF NOT EXISTS idx_transfer_receipts_documento ON transfer_receipts(document_id, phase);

CREATE TABLE IF NOT EXISTS transfer_receipt_lines (
    receipt_id       TEXT NOT NULL REFERENCES transfer_receipts(id),
    line_id          INTEGER NOT NULL,
    local_product_id INTEGER NOT NULL,
    quantity         TEXT NOT NULL DEFAULT '0',
    accept_expired   INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (receipt_id, line_id)
);

-- Lote local creado por la primera recepción de cada línea; las recepciones parciales
-- siguientes suman a ese mismo lote y las devoluciones salen de él.
CREATE TABLE IF NOT EXISTS transfer_received_lots (
    document_id      TEXT NOT NULL,
    line_id          INTEGER NOT NULL,
    local_product_id INTEGER NOT NULL,
    local_lot_id     INTEGER NOT NULL,
    PRIMARY KEY (document_id, line_id)
);

-- Permisos de traspasos; traspasos.devolver llega con la versión 8.
INSERT OR IGNORE INTO permisos (clave, descripcion) VALUES
    ('traspasos.ver', 'Consultar traspasos entre sucursales'),
    ('traspasos.enviar', 'Enviar lotes a otras sucursales'),
    ('traspasos.recibir', 'Recibir lotes de otras sucursales'),
    ('traspasos.configurar', 'Configurar los traspasos de la sucursal');
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id) SELECT 1, id FROM permisos WHERE clave IN (
    'traspasos.ver', 'traspasos.enviar', 'traspasos.recibir', 'traspasos.configurar');
INSERT OR IGNORE INTO rol_permisos (rol_id, permiso_id) SELECT 2, id FROM permisos WHERE clave IN (
    'traspasos.ver', 'traspasos.enviar', 'traspasos.recibir');
